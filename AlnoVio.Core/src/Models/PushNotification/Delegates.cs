/*
 * Declares the callback signature for a received push Message.
 */
namespace AlnoVio.Core.Models.PushNotification
{

	public delegate void MessageReceived(Message message);
}
