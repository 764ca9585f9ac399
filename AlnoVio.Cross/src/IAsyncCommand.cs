/*
 * Extends ICommand with an awaitable ExecuteAsync that takes the command parameter.
 */
using System.Threading.Tasks;
using System.Windows.Input;

namespace AlnoVio.Cross
{
	public interface IAsyncCommand : ICommand
	{
		Task ExecuteAsync(object parameter);
		bool CanExecute(object parameter);
	}
}
