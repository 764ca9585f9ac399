/*
 * Wraps one value of type T, set only through the constructor.
 */
namespace AlnoVio.Core.Services.Responses
{
    public class DataResult<T>
    {
        public T Data { get; private set; }

        public DataResult(T data)
        {
            Data = data;
        }
    }
}
