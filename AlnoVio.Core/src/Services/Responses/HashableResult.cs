namespace AlnoVio.Core.Services.Responses
{
    /// <summary>
    /// Represents a <see cref="DataResult{T}"/> containing a specified type <typeparamref name="T"/> with a hash and its original value.
    /// </summary>
    public class HashableResult<T> : DataResult<T>
    {
        /// <summary>
        /// The raw data that is used in <see cref="DataResult{T}.Data"/>.
        /// </summary>
        public string RawData { get; private set; }

        /// <summary>
        /// The original value of the hash that was in the response header.
        /// </summary>
        public string Hash { get; private set; }

        /// <summary>
        /// The raw text and hash are stored as given; they are not checked against each other here.
        /// </summary>
        public HashableResult(T data, string rawData, string hash) : base(data)
        {
            RawData = rawData;
            Hash = hash;
        }
    }
}
