/*
 * A Xamarin.Forms view that carries a bindable AuthUri and passes reload and credential requests
 * on to whatever subscribes or registers for them. Reload raises ReloadRequested. Authenticate
 * stores the username, password and token, then hands them to the registered callback. Because the
 * values are kept, Authenticate and RegisterAuthentication can be called in either order. A
 * callback registered afterwards is invoked at once with the stored values, unless
 * allowImmediateAuthCall is false.
 */
using System;
using Xamarin.Forms;

namespace AlnoVio.Cross.Controls
{
    public class AuthenticatedWebView : View
    {
        /// <summary>
        /// Holds a single callback, so registering again replaces the previous one rather than
        /// adding to it.
        /// </summary>
        Action<string, string, string> _authLogic;

        bool _authenticateCalled;
        string _username;
        string _password;
        string _authToken;

        /// <summary>
        /// Identifies the AuthUri bindable property.
        /// </summary>
        public static readonly BindableProperty AuthUriProperty = BindableProperty.Create("AuthUri",
            typeof(string), typeof(AuthenticatedWebView), null,
            BindingMode.OneWay, null, null);

        /// <summary>
        /// Gets or sets the URI of the source for the <see cref="WebView"/>.
        /// </summary>
        /// <value>The URI of the source document.</value>
        public string AuthUri
        {
            get { return (string)GetValue(AuthUriProperty); }
            set { SetValue(AuthUriProperty, value); }
        }
        
        public event EventHandler ReloadRequested;
        public void Reload()
        {
            ReloadRequested?.Invoke(this, EventArgs.Empty);
        }

        public void RegisterAuthentication(Action<string, string, string> callback, bool allowImmediateAuthCall = true)
        {
            _authLogic = callback;
			// The stored values are replayed only if Authenticate has already run; otherwise the
			// callback waits for the next Authenticate call.
			if (_authenticateCalled && allowImmediateAuthCall)
			{
                _authLogic.Invoke(_username, _password, _authToken);
            }
        }
        
        public void Authenticate(string username, string password, string authToken)
        {
            _authenticateCalled = true;
            _username = username;
            _password = password;
            _authToken = authToken;
            
            _authLogic?.Invoke(username, password, authToken);
        }
    }
}
