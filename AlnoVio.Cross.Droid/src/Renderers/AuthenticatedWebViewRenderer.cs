/*
 * Shows the cross-platform authenticated web view as an Android WebView that signs in either by
 * posting credentials or by loading the auth URI with a bearer token. A nested WebViewClient
 * watches outgoing requests. Chart display requests are refetched through HttpClient, and the
 * bearer token is added only for the portal host. Sensor updates, alert resolutions and report
 * requests instead run a capture script in the page, and its result comes back through
 * OnReceiveValue as JSON form data. ProcessSingleRequest posts that data with the WebView's
 * cookies, CSRF token and bearer token, then loads the URL the server points to. Link navigation
 * is also routed: training and PDF links open in external apps, and most other links are reloaded
 * with locale and auth headers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using AlnoVio.Core.Services.RensaZaApi.RequestModels;
using Newtonsoft.Json;
using Xamarin.Forms;
using AView = Android.Views.View;
using AlnoVio.Logging;
using Xamarin.Forms.Platform.Android;
using AlnoVio.Cross.Controls;
using AlnoVio.Cross.Droid.Renderers;
using AlnoVio.Cross.Services;
using AlnoVio.Cross.Shared;
using HttpRequestMessage = System.Net.Http.HttpRequestMessage;
using CookieContainer = System.Net.CookieContainer;
using System.Linq;
using AlnoVio.Core.Services;
using Uri = System.Uri;
using WebView = Android.Webkit.WebView;
using Android.Util;
using System.Net.Http;

[assembly: ExportRenderer(typeof(AuthenticatedWebView), typeof(AuthenticatedWebViewRenderer))]

namespace AlnoVio.Cross.Droid.Renderers
{
    /// <summary>
    /// Creates the native WebView only once, then rewires the authentication callback and the
    /// reload handler each time the Forms element changes.
    /// </summary>
    public class AuthenticatedWebViewRenderer : ViewRenderer<AuthenticatedWebView, WebView>
    {
        /// <summary>
        /// Makes Dispose do its unhooking at most once, even if it is called again.
        /// </summary>
        private bool _isDisposed;
        CustomWebViewClient customViewClient;
        private ISettingsService settingsService => ServiceLocator.Current.Settings;
        /// <summary>
        /// Read from the localization service on every access, so each Authenticate call sends the
        /// locale current at that moment.
        /// </summary>
        protected string locale => App.Resolve<ILocalizationService>().FullSystemLocale;

        protected override void OnElementChanged(ElementChangedEventArgs<AuthenticatedWebView> e)
        {
            base.OnElementChanged(e);

            // Element changes after the first reuse the existing native view and its client, so
            // the settings and cookie reset below run only once per renderer.
            if (Control == null)
            {
                var webView = new WebView(Context);
                webView.Settings.JavaScriptEnabled = true;
                webView.Settings.JavaScriptCanOpenWindowsAutomatically = true;
                webView.Settings.AllowFileAccess = true;
                webView.Settings.BuiltInZoomControls = true;
                webView.Settings.UseWideViewPort = true;
                webView.Settings.AllowFileAccessFromFileURLs = false;
                webView.Settings.AllowContentAccess = true;
                webView.Settings.DomStorageEnabled = true;
                webView.Settings.DatabaseEnabled = true;
                webView.Settings.SetAppCacheEnabled(true);
                webView.Settings.AllowUniversalAccessFromFileURLs = false;
                webView.Settings.LoadsImagesAutomatically = true;
                webView.LayoutParameters = new Android.Widget.RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
                // The client keeps this WebView so that later script callbacks can load their
                // follow-up URL into the same view.
                customViewClient = new CustomWebViewClient(webView);
                webView.SetWebViewClient(customViewClient);

                //Enable Cookies in webview
                CookieManager cookieManager = CookieManager.Instance;
                cookieManager.SetAcceptCookie(true);
                cookieManager.SetAcceptThirdPartyCookies(webView, true);
                // Clears the app-wide cookie store when the view is created, so the session comes
                // only from the Authenticate call that follows.
                cookieManager.RemoveAllCookie();

                // Control must be set before Authenticate runs, because Authenticate returns early
                // while Control is null.
                SetNativeControl(webView);
            }
            if (e.OldElement != null)
            {
                e.OldElement.RegisterAuthentication(Authenticate, true);
                e.OldElement.ReloadRequested -= OnReloadRequested;
            }
            if (e.NewElement != null)
            {
                // The new element receives Authenticate as its callback and raises ReloadRequested
                // to refresh the native view.
                e.NewElement.RegisterAuthentication(Authenticate, true);
                e.NewElement.ReloadRequested += OnReloadRequested;
            }
        }

        private void OnReloadRequested(object sender, EventArgs e)
        {
            // Does nothing if the native view has not been created yet.
            this.Control?.Reload();
        }

        protected override void Dispose(bool disposing)
        {
            if (_isDisposed) return;

            _isDisposed = true;

            // Loading is stopped and the reload handler detached only during an explicit dispose,
            // and only while an element is still attached.
            if (disposing)
            {
                if (this.Element != null)
                {
                    this.Control?.StopLoading();
                    this.Element.ReloadRequested -= OnReloadRequested;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns false without calling the base, so this renderer handles no key press and each
        /// one passes to the next handler.
        /// </summary>
        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            return false;
        }

        /// <summary>
        /// Signs in by one of two routes. If an auth token is present, it issues a GET to AuthUri
        /// with bearer, locale and agent headers. Otherwise it POSTs a form body with both values
        /// escaped: username "a b" and password "p&amp;q" give "username=a%20b&amp;password=p%26q".
        /// If either value is missing, the body is empty.
        /// </summary>
        private void Authenticate(string username, string password, string authToken)
        {
            // Calls that arrive before the native view exists, or after the element is detached,
            // are ignored.
            if (this.Control == null || this.Element == null)
                return;

            var postData = "";
            if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
            {
                postData = "username=" + Uri.EscapeDataString(username) + "&password=" + Uri.EscapeDataString(password);
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(authToken))
                {
                    var headers = new Dictionary<string, string>();
                    headers.Add("Authorization", "Bearer " + authToken);
                    headers.Add("X-Tablet-Locale", locale);
                    headers.Add("X-Brirevan-Agent", "alnovio");

                    this.Control.LoadUrl(this.Element.AuthUri, headers);
                }
                else
                {
                    // The escaped body is plain ASCII, so the encoding chosen here does not change
                    // its bytes.
                    this.Control.PostUrl(this.Element.AuthUri, System.Text.Encoding.Default.GetBytes(postData));
                }
            }
            catch (System.Exception ex)
            {
                // Failures are logged at info level and not rethrown, so a failed sign-in leaves
                // the view as it is.
                Logger.Info(ex.ToString());
            }
        }

        /// <summary>
        /// Also implements IValueCallback so it can act as the callback for EvaluateJavascript.
        /// Each capture script's result therefore arrives in OnReceiveValue and drives a native
        /// POST.
        /// </summary>
        private class CustomWebViewClient : WebViewClient, IValueCallback
        {
            private string _currentUrl;
            private WebView _webView;
            /// <summary>
            /// These properties are resolved from services on each read, so token, locale and base
            /// URL are taken as they stand when used.
            /// </summary>
            private string _locale => App.Resolve<ILocalizationService>().FullSystemLocale;
            private ISettingsService _settings => App.Resolve<ISettingsService>();
            private string _mainUrl => App.Resolve<IDeviceInfoService>().GetBaseUrl();
            /// <summary>
            /// Falls back to group 1 when no settings service resolves.
            /// </summary>
            public int _groupId => _settings?.GetInt("GroupId") ?? 1;
            private string _triggeredAlertUrl => $"{_mainUrl}/groups/{_groupId}/{TRIGGERED_ALERTS}";
            private string _authToken => _settings?.GetUserToken()?.AuthToken;

            /// <summary>
            /// Set after a successful POST in ProcessSingleRequest and cleared in OnPageFinished,
            /// so the alert status script runs on the next triggered-alerts page after that POST.
            /// </summary>
            bool isAlertResolved = false;

            public CustomWebViewClient(WebView webView)
            {
                _webView = webView;
            }

            private bool IsPortalUrl(string url)
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out var target) || !Uri.TryCreate(_mainUrl, UriKind.Absolute, out var portal))
                    return false;
                return string.Equals(target.Host, portal.Host, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Android calls this off the UI thread, so blocking on .Result here does not freeze
            /// the page. Script calls are posted to the main thread.
            /// </summary>
            public override WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request)
            {
                // Each flag is a plain substring test on the full URL. A null URL makes every flag
                // false, and the request passes to the base.
                var url = request.Url?.ToString();
                var isReportDisplay = url?.Contains(DISPLAY_URL) ?? false;
                var isReportRequest = url?.Contains(REPORT_URL) ?? false;
                var isReportRequestSensorMod = url?.Contains(REPORT_SENSOR_MOD) ?? false;
                var isReportResultsGeneric = url?.Contains(REPORT_RESULT_GENERIC) ?? false;
                var isReportResultsAnomalies = url?.Contains(REPORT_RESULTS_ANOMALIES) ?? false;
                var isSensorMod = url?.Contains(SENSOR_MOD) ?? false;
                var isSensorModExclusion = url?.Contains(SENSOR_MOD_EXCLUSION) ?? false;
                var isNewRelic = url?.Contains(NEW_RELIC) ?? false;
                var isAlertResolve = url?.Contains(RESOLVE_ALERT) ?? false;
                var isAlertTrigger = url?.Contains(TRIGGERED_ALERTS) ?? false;
                // OnReceiveValue posts to _currentUrl, which is set on the UI thread just before
                // each capture script runs.

                foreach (var k in request?.RequestHeaders?.Keys)
                {
                    request.RequestHeaders.TryGetValue(k, out var req);
                }

                try
                {
                    // A chart display request is fetched again with HttpClient, copying the
                    // WebView's request headers. Whatever comes back is served as JavaScript.
                    if (url != null && isReportDisplay)
                    {
                        using (var httpClient = new System.Net.Http.HttpClient())
                        {
                            if (IsPortalUrl(url))
                            {
                                // The token goes into the request's own header map, so the copy
                                // loop below carries it into HttpClient with the other headers.
                                request.RequestHeaders.Add("Authorization", "Bearer " + _authToken);
                            }
                            foreach (string item in request?.RequestHeaders?.Keys)
                            {
                                request.RequestHeaders.TryGetValue(item, out var val);
                                httpClient.DefaultRequestHeaders.Add(item, val);
                            }

                            var response = httpClient.GetAsync(request.Url.ToString())?.Result;
                            if (response != null && response.Content != null)
                            {
                                var stream = response.Content.ReadAsStreamAsync().Result;
                                // If no response or content comes back, control falls through to
                                // the base, and the WebView loads the request itself.
                                return new WebResourceResponse("text/javascript", "charset=utf-8", stream);
                            }
                        }
                    }
                    else if (isSensorMod && !isSensorModExclusion && !isReportRequestSensorMod && !isNewRelic)
                    {
                        async void act()
                        {
                            try
                            {
                                // Takes the text after the first "/sensors/": ".../sensors/42"
                                // gives "42", while ".../sensors/42/edit" gives "42/edit".
                                var sensorId = url.Split("/sensors/")[1];
                                // Assigned inside the main-thread action, right before the script,
                                // so the callback reads the URL of the request that started it.
                                _currentUrl = url;
                                view.EvaluateJavascript(WebViewScripts.BUILD_SENSOR_UPDATE(sensorId), this);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex.StackTrace);
                            }
                        }
                        App.RunOnMainThread(act);

                        // An empty HTML answer stands in for the request, so the server sees only
                        // the native POST built from the script result.
                        return new WebResourceResponse("text/html", "charset=utf-8", new MemoryStream());
                    }
                    else if (url != null && isAlertResolve && !isNewRelic)
                    {
                        async void act()
                        {
                            try
                            {
                                _currentUrl = url;
                                view.EvaluateJavascript(WebViewScripts.TRIGGER_ALERT_CAPTURE, this);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex.StackTrace);
                            }
                        }
                        App.RunOnMainThread(act);

                        return new WebResourceResponse("text/html", "charset=utf-8", new MemoryStream());
                    }
                    else if (url != null && isReportRequest && !isNewRelic)
                    {
                        void act()
                        {
                            try
                            {
                                _currentUrl = url;
                                view.EvaluateJavascript(WebViewScripts.REPORT_LOCATION_JS, this);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex.StackTrace);
                            }
                        }
                        App.RunOnMainThread(act);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while classifying or fetching is logged, and the request then
                    // falls through to normal loading.
                    Logger.Error(ex.Message);
                }

                return base.ShouldInterceptRequest(view, request);
            }

            /// <summary>
            /// Returning true means the WebView does not load the URL itself. Only sign-in URLs
            /// return false.
            /// </summary>
            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                Logger.Info("URL REQ: " + url);
                // IndexOf greater than 0 needs "training" after the first character, which is true
                // for any full URL that contains it.
                if (url.IndexOf("training") > 0)
                {
                    Logger.Info("Launching training videos in separate browser");
                    view.Context.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)));
                }
                else if (url.EndsWith(".pdf") || url.Contains(".s3.amazonaws.com"))
                {
                    Logger.Info("Viewing PDF in external viewer");
                    try
                    {
                        view.Context.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)));
                    }
                    catch (ActivityNotFoundException arrANF)
                    {
                        Logger.Error("Error viewing PDF: " + arrANF.Message);
                        ServiceLocator.Current.Resolve<IDialogService>().DisplayAlertAsync("No PDF viewer installed.", null, "OK");
                    }
                    catch (System.Exception eee)
                    {
                        Logger.Error("Error viewing PDF: " + eee.Message);
                    }
                }
                else if (url.EndsWith(SIGN_IN))
                {
                    return false;
                }
                else
                {
                    Logger.Info("Loading...");
                    IDictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("X-Tablet-Locale", _locale);
                    if (!string.IsNullOrWhiteSpace(_authToken) && IsPortalUrl(url)) { headers.Add("Authorization", "Bearer " + _authToken); }
                    headers.Add("X-Brirevan-Agent", "alnovio");
                    view.LoadUrl(url, headers);
                    return true;
                }
                return true;
            }

            public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
            {
                Logger.Error("WebView Error: " + error.Description);
                base.OnReceivedError(view, request, error);
            }

            public override void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse)
            {
                if (errorResponse != null)
                {
                    // Logs the error response; the base handler still runs.
                    Logger.Error("WebView HTTP Error: code " + errorResponse.ToString());
                }
                base.OnReceivedHttpError(view, request, errorResponse);
            }

            /// <summary>
            /// Turns the JSON returned by a capture script into a form POST, then loads a follow-up
            /// URL into the WebView. Because it is async void, the try/catch in OnReceiveValue sees
            /// only exceptions thrown before the first await.
            /// </summary>
            public async void ProcessSingleRequest(string jsonFormData, string url, string authToken, string locale, WebView webView)
            {
                 var json = jsonFormData.ToString();
                Logger.Info($"Input JSON form data {json}");
                if (string.IsNullOrWhiteSpace(json))
                {
                    Logger.Error("method ProcesSingleReportRequest(). Unable to parse null or empty JSON.");
                    Logger.Info("method ProcesSingleReportRequest(). Unable to parse null or empty JSON.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(url))
                {
                    Logger.Error("method ProcesSingleReportRequest(). Unable to handle json data with invalid url.");
                    Logger.Info("method ProcesSingleReportRequest(). Unable to handle json data with invalid url.");
                    return;
                }

                // The flags are checked in if/else order. A URL containing both
                // "request_single_location_report_now" and "/sensors/" is handled as a report.
                var isReportRequest = url?.Contains(REPORT_URL) ?? false;
                var isSensorUpdate = url?.Contains(SENSOR_MOD) ?? false;
                var isResolveAlert = false;
                if (url != null && url.Contains(RESOLVE_ALERT))
                {
                    isResolveAlert = true;
                }

                JsonTextReader reader = new JsonTextReader(new StringReader(json));
                JsonSerializer serializer = new JsonSerializer();
                FormUrlEncodedContent formUrlEncodedForm = null;
                System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> keyValues = null;
                string csrfToken = null;
                var isUrlAssets = url?.Contains(ASSETS) ?? false;
                var isUrlIcon = url?.Contains(ICON) ?? false;
                // Asset and favicon URLs are dropped before any parsing or posting.
                if (isUrlAssets || isUrlIcon)
                {
                    return;
                }

                if (isReportRequest)
                {
                    ReportSingleLocationRequest t = null;
                    try
                    {
                        t = serializer.Deserialize<ReportSingleLocationRequest>(reader);
                    }
                    catch (System.Exception ex)
                    {
                        Logger.Error(ex.StackTrace);
                    }

                    if (t == null)
                    {
                        Logger.Info("method ProcesSingleReportRequest(). ReportSingleLocationRequest input values are null. Returning...");
                        return;
                    }

                    // A report is posted only when both the location group and the report-name
                    // setting are present.
                    if (string.IsNullOrWhiteSpace(t.LocationGroupId) || string.IsNullOrWhiteSpace(t.SettingIdForReportName))
                    {
                        Logger.Info("method ProcesSingleReportRequest(). ReportSingleLocationRequest input values are null. Returning...");
                        return;
                    }

                    formUrlEncodedForm = new FormUrlEncodedContent(new[]{
                    new KeyValuePair<string, string>("authenticity_token", t.AuthenticityToken),
                    new KeyValuePair<string, string>("commit", t.Commit),
                    new KeyValuePair<string, string>("location_group_id", t.LocationGroupId),
                    new KeyValuePair<string, string>("report_date", t.ReportDate),
                    new KeyValuePair<string, string>("report_locale", t.ReportLocale),
                    new KeyValuePair<string, string>("setting_id_for_report_name", t.SettingIdForReportName),
                    new KeyValuePair<string, string>("temperature_unit", t.TemperatureUnit),
                    new KeyValuePair<string, string>("utf8", t.UTF8),
                    });

                    csrfToken = t.CsrfToken;
                }
                else if (isSensorUpdate)
                {
                    SensorPauseRequest t = null;
                    try
                    {
                        t = serializer.Deserialize<SensorPauseRequest>(reader);
                    }
                    catch (System.Exception ex)
                    {
                        Logger.Error(ex.StackTrace);
                    }

                    if (t == null)
                    {
                        return;
                    }
                    // Sent as a POST carrying a _method field of "patch", together with the
                    // pause-until value.
                    formUrlEncodedForm = new FormUrlEncodedContent(new[]{
                        new KeyValuePair<string, string>("_method", "patch"),
                        new KeyValuePair<string, string>("commit", t.Commit),
                        new KeyValuePair<string, string>("sensor[pause_until]", t.PauseUntil),
                        new KeyValuePair<string, string>("utf8", t.UTF8),
                    });

                    csrfToken = t.CsrfToken;

                }
                else if (isResolveAlert)
                {
                    SensorCorrectiveResponse t = null;
                    try
                    {
                        t = serializer.Deserialize<SensorCorrectiveResponse>(reader);
                    }
                    catch (System.Exception ex)
                    {
                        Logger.Error(ex.StackTrace);
                    }

                    if (t == null)
                    {
                        return;
                    }
                    // Here the _method value comes from the captured data rather than being fixed.
                    formUrlEncodedForm = new FormUrlEncodedContent(new[]{
                        new KeyValuePair<string, string>("_method", t.Method),
                        new KeyValuePair<string, string>("alert[handled]", t.Handled),
                        new KeyValuePair<string, string>("alert[handled_description]", t.HandledDescription),
                        new KeyValuePair<string, string>("alert[resolved_by]", t.ResolvedBy),
                        new KeyValuePair<string, string>("alert[resolved_date]", t.ResolvedDate),
                        new KeyValuePair<string, string>("alert[user_id]", t.UserId),
                        new KeyValuePair<string, string>("authenticity_token", t.AuthenticityToken),
                        new KeyValuePair<string, string>("utf8", t.UTF8),
                    });

                    csrfToken = t.CsrfToken;
                }

                var cookieManager = CookieManager.Instance;
                var cookieJar = new CookieContainer();
                var uri = new System.Uri(url);
                // The origin (scheme, host and port) is the key used to read the WebView's cookies
                // for this site.
                var baseUrl = uri.GetLeftPart(UriPartial.Authority);

                Logger.Info($"Getting cookies for url: {baseUrl}");
                var cookies = cookieManager.GetCookie(baseUrl);
                // Without WebView cookies, nothing is posted.
                if (string.IsNullOrEmpty(cookies))
                {
                    return;
                }

                var cookieList = cookies?.Split(";");
                var collection = new CookieCollection();
                foreach (string cc in cookieList)
                {
                    var iCookie = cc.Trim();
                    // Splits at the first '=' only, so "b=x=y" gives name "b" and value "x=y".
                    // Entries without '=' are skipped.
                    var keyValue = iCookie.Split(new[] { '=' }, 2);
                    if (keyValue.Length > 1)
                    {
                        Logger.Info($"Inserting Cookie into Container: {keyValue[0]}");
                        collection.Add(new Cookie(keyValue[0].Trim(), keyValue[1].Trim()));
                    }
                }
                // The cookies are scoped to the request URL, so HttpClient sends them with the
                // POST and the native request shares the WebView's session.
                cookieJar.Add(new Uri(url), collection);

                using (var handler = new HttpClientHandler
                {
                    CookieContainer = cookieJar,
                    AllowAutoRedirect = true
                })
                using (var client = new HttpClient(handler))
                {
                    // The bearer token is sent only to the portal host. The CSRF header is sent
                    // only when the captured data provided one.
                    if (IsPortalUrl(url))
                    {
                        client.DefaultRequestHeaders.Add("Authorization", "Bearer " + authToken);
                    }
                    client.DefaultRequestHeaders.Add("Accept", "*/*");
                    if (!string.IsNullOrEmpty(csrfToken))
                    {
                        client.DefaultRequestHeaders.Add("X-CSRF-Token", csrfToken);
                    }
                    client.DefaultRequestHeaders.Add("X-Brirevan-Agent", "alnovio");

                    Logger.Info($"Posting to URL: {url} \n\n");
                    HttpResponseMessage response;
                    string responseString;
                    try
                    {
                        response = await client.PostAsync(url, formUrlEncodedForm);
                        responseString = response.Content.ReadAsStringAsync().Result;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message);
                        return;
                    }
                    int statusCode = (int)response.StatusCode;
                    // A non-success status is logged and stops the flow, with no navigation and no
                    // change to the alert flag.
                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Error($"Posting input values failed with status {statusCode}.");
                        return;
                    }
                    var urlToLoad = url;

                    // Set before the empty-body check, so a successful POST with an empty reply
                    // still arms the status script for the next triggered-alerts page.
                    isAlertResolved = true;
                    if (string.IsNullOrEmpty(responseString))
                    {
                        Logger.Error("Null result data from posting input values.");
                        return;
                    }

                    var headers = new Dictionary<string, string>();
                    headers.Add("X-Tablet-Locale", locale);

                    // Choosing the next page: an alert resolution goes to the group's
                    // triggered-alerts list. A sensor update reloads the current page when the
                    // reply asks for a reload, and otherwise uses the reply text as the URL.
                    if (isResolveAlert)
                    {
                        urlToLoad = _triggeredAlertUrl;
                    }
                    else if (isSensorUpdate)
                    {
                        if(responseString != null && responseString.Contains("window.location.reload();"))
                        {
                            urlToLoad = webView.Url;
                        }
                        else
                        {
                            urlToLoad = responseString;
                        }
                    }
                    else
                    {
                        urlToLoad = responseString?.Replace("window.location = ", "");
                        urlToLoad = urlToLoad?.Replace("'", "");
                        if (urlToLoad != null && Uri.TryCreate(uri, urlToLoad.Trim(), out var resolvedUrl))
                        {
                            urlToLoad = resolvedUrl.ToString();
                        }
                        Logger.Info("Loading... " + responseString);
                    }

                    if (urlToLoad != null)
                    {
                        // The follow-up load always carries the locale. It carries the bearer
                        // token only when the target is on the portal host.
                        if (!string.IsNullOrWhiteSpace(authToken) && IsPortalUrl(urlToLoad)) { headers.Add("Authorization", "Bearer " + authToken); }
                        webView.LoadUrl(urlToLoad, headers);
                    }
                }
            }

            /// <summary>
            /// Replaces any existing query with one built from the pairs. Only the values are
            /// escaped, and the string starts with "&amp;": ("a","x y") and ("b",null) give
            /// "&amp;a=x%20y&amp;b=".
            /// </summary>
            private static Uri AddParams(Uri baseUri, IEnumerable<KeyValuePair<string, string>> queryParams)
            {
                var builder = new UriBuilder(baseUri);
                string r = "";
                foreach (var kv in queryParams)
                {
                    r += "&" + kv.Key + "=" + Uri.EscapeDataString(kv.Value ?? string.Empty);
                }

                builder.Query = r;
                return builder.Uri;
            }

            public override void OnPageFinished(WebView view, string url)
            {
                var isAlertTrigger = false;
                if (url != null && url.Contains(TRIGGERED_ALERTS))
                {
                    isAlertTrigger = true;
                }

                // Runs only on a triggered-alerts page loaded after a successful POST.
                if (isAlertTrigger && isAlertResolved)
                {
                    async void act()
                    {
                        try
                        {
                            // No callback is passed, so this script's result does not go to
                            // OnReceiveValue and triggers no further POST. The flag is cleared
                            // only if the call does not throw.
                            view.EvaluateJavascript(WebViewScripts.TRIGGER_ALERT_STATUS, null);
                            isAlertResolved = false;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex.StackTrace);
                        }
                    }
                    App.RunOnMainThread(act);
                }
                base.OnPageFinished(view, url);
            }

            /// <summary>
            /// Each capture script result lands here. It is posted using the URL recorded before
            /// the script ran, the token as it stands now, and the WebView given to the
            /// constructor.
            /// </summary>
            public async void OnReceiveValue(Java.Lang.Object value)
            {
                try
                {
                    ProcessSingleRequest(value.ToString(), _currentUrl, _authToken, _locale, _webView);
                }
                catch (System.Exception ex)
                {
                    Logger.Error(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Markers matched as substrings anywhere in a URL. SENSOR_MOD keeps its slashes so that
        /// "/sensors/" paths can be told apart from "sensors_" ones.
        /// </summary>
        private static string REPORT_URL = "request_single_location_report_now";
        private static string REPORT_SENSOR_MOD = "sensor_readings";
        private static string REPORT_RESULT = "single_location_report_results";
        private static string REPORT_RESULT_GENERIC = "target_selector";
        private static string REPORT_RESULTS_ANOMALIES = "anomalies";
        private static string DISPLAY_URL = "display_charts";
        private static string SENSOR_MOD = "/sensors/";
        private static string SENSOR_MOD_EXCLUSION = "sensors_";
        private static string SIGN_IN = "sign_in";
        private static string NEW_RELIC = "bam.nr-data";
        private static string RESOLVE_ALERT = "resolve_alerts";
        private static string TRIGGERED_ALERTS = "triggered_alerts";
        private static string ASSETS =  "assets";
        private static string ICON = "favicon.ico";



    }
}
