// The device program's web engine, beside the web view stand-in (stubs/Android), which keeps pages but runs no
// JavaScript. The person fills in and submits a form of the loaded page (command `web submit FORM [NAME=VALUE&...]`).
// As in a browser, the form's request (sent in the background, as the portal's forms send theirs) goes first to the
// web view's client (ShouldInterceptRequest, off the main thread) and, unless the client answers it, over HTTP with
// the page's cookies; the page stays. The scripts the client evaluates meanwhile with a result callback are answered
// as a browser answers them: for the app's form capture scripts (WebViewScripts) the fields those scripts read are
// read from the page (with what the person filled in) and handed to the callback as the script's JSON result, on the
// main thread. No script is run or interpreted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using AlnoVio.Cross.Shared;
using Android.App;
using Android.Webkit;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using WebView = Android.Webkit.WebView;

namespace AlnoVio.Stubs.Device
{
    public static class WebEngine
    {
        static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });

        sealed class PageRequest : IWebResourceRequest
        {
            public Android.Net.Uri Url { get; set; }
            public IDictionary<string, string> RequestHeaders { get; set; }
        }

        /// <summary>The web view a renderer made for a view on the page (call on the main thread), or null.</summary>
        public static WebView Find(Element element)
        {
            if (element == null)
                return null;
            if (element is VisualElement view && (FormsPlatform.GetRenderer(view) as Android.Views.ViewGroup)?.Children.OfType<WebView>().FirstOrDefault() is WebView web)
                return web;
            return ((IElementController)element).LogicalChildren.Select(Find).FirstOrDefault(w => w != null);
        }

        /// <summary>The forms of the web view's page: id or name, method, action and fields.</summary>
        public static string Forms(WebView web)
        {
            var forms = Page(web).DocumentNode.Descendants("form").ToList();
            if (forms.Count == 0)
                return "The page has no forms.";
            return string.Join(Environment.NewLine, forms.Select(f =>
                $"form {FormName(f)}: {Method(f)} {f.GetAttributeValue("action", "")}  " +
                string.Join(", ", Fields(f).Where(x => x.GetAttributeValue("name", "") != "").Select(x => $"{x.GetAttributeValue("name", "")}({Type(x)})={Value(x)}"))));
        }

        /// <summary>
        /// The person fills in the form (id or name) of the web view's page and submits it; returns what happened.
        /// Call off the main thread; the app's own work on the answer goes on after it returns.
        /// </summary>
        public static string Submit(WebView web, string formName, IEnumerable<KeyValuePair<string, string>> values)
        {
            string pageUrl = null;
            AndroidHost.MainLooper.Invoke(() => pageUrl = web.Url);
            var doc = Page(web);
            var form = doc.DocumentNode.Descendants("form").FirstOrDefault(f => f.Id == formName || f.GetAttributeValue("name", null) == formName)
                ?? throw new CommandException($"The page has no form '{formName}' (`web` lists them).");
            foreach (var value in values ?? Enumerable.Empty<KeyValuePair<string, string>>())
                Fill(form, value.Key, value.Value);

            var action = new Uri(new Uri(pageUrl), WebUtility.HtmlDecode(form.GetAttributeValue("action", "")) is var a && a.Length > 0 ? a : pageUrl).AbsoluteUri;
            var body = string.Join("&", FormData(form).Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
            var isGet = Method(form) == "GET";
            if (isGet)
                action = action.Split('?')[0] + "?" + body;

            var before = 0;
            AndroidHost.MainLooper.Invoke(() => before = web.Scripts.Count);
            var report = new StringBuilder($"The form {formName} sent {Method(form)} {action}");
            var intercepted = web.Client?.ShouldInterceptRequest(web, new PageRequest { Url = Android.Net.Uri.Parse(action), RequestHeaders = new Dictionary<string, string>() });
            if (intercepted != null)
                report.Append("; the app's web view client answered it itself");
            else
                report.Append("; " + Send(action, isGet ? null : body));

            // The scripts the client evaluated for this request, answered from the page as the person left it.
            AndroidHost.MainLooper.Drain();
            AndroidHost.MainLooper.Invoke(() =>
            {
                foreach (var (script, callback) in web.Scripts.Skip(before).ToList())
                {
                    if (callback == null)
                        continue;
                    var result = ScriptResult(script, doc);
                    if (result == null)
                    {
                        report.Append("; a script the device does not know was left unanswered");
                        continue;
                    }
                    report.Append("; the app's script read " + result);
                    callback.OnReceiveValue(new Java.Lang.String(result));
                }
            });
            return report.ToString();
        }

        /// <summary>The request over HTTP with the CookieManager's cookies (keeping the ones the server sets).</summary>
        static string Send(string url, string body)
        {
            using (var message = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, url))
            {
                var cookie = CookieManager.Instance.GetCookie(url);
                if (cookie != null)
                    message.Headers.TryAddWithoutValidation("Cookie", cookie);
                if (body != null)
                    message.Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");
                try
                {
                    using (var response = http.SendAsync(message).GetAwaiter().GetResult())
                    {
                        if (response.Headers.TryGetValues("Set-Cookie", out var set))
                            CookieManager.Instance.SetCookie(url, string.Join("; ", set.Select(c => c.Split(';')[0])));
                        var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        return $"the server answered HTTP {(int)response.StatusCode}: {(text.Length > 200 ? text.Substring(0, 200) + "..." : text)}";
                    }
                }
                catch (Exception e)
                {
                    return "it failed: " + e.Message;
                }
            }
        }

        static HtmlDocument Page(WebView web)
        {
            string html = null;
            AndroidHost.MainLooper.Invoke(() => html = web.Html);
            var doc = new HtmlDocument();
            doc.LoadHtml(html ?? "");
            return doc;
        }

        // ---- the page's forms ----

        static string FormName(HtmlNode form) => form.Id.Length > 0 ? form.Id : form.GetAttributeValue("name", "(unnamed)");

        static string Method(HtmlNode form) => form.GetAttributeValue("method", "get").ToUpperInvariant() == "POST" ? "POST" : "GET";

        static IEnumerable<HtmlNode> Fields(HtmlNode form) =>
            form.Descendants().Where(n => n.Name == "input" || n.Name == "textarea" || n.Name == "select" || n.Name == "button");

        static string Type(HtmlNode field) =>
            field.Name == "input" ? field.GetAttributeValue("type", "text").ToLowerInvariant() : field.Name == "button" ? field.GetAttributeValue("type", "submit").ToLowerInvariant() : field.Name;

        /// <summary>The field's value as a page's script reads it (.value).</summary>
        static string Value(HtmlNode field)
        {
            switch (field.Name)
            {
                case "textarea":
                    var text = WebUtility.HtmlDecode(field.InnerHtml);
                    return text.StartsWith("\n") ? text.Substring(1) : text;
                case "select":
                    var options = field.Descendants("option").ToList();
                    var option = options.FirstOrDefault(o => o.Attributes.Contains("selected")) ?? options.FirstOrDefault();
                    return option == null ? "" : WebUtility.HtmlDecode(option.GetAttributeValue("value", null) ?? option.InnerText.Trim());
                case "input":
                case "button":
                    var type = Type(field);
                    return WebUtility.HtmlDecode(field.GetAttributeValue("value", null) ?? (type == "checkbox" || type == "radio" ? "on" : ""));
                default:
                    return null;
            }
        }

        /// <summary>What the person fills in: a field they can change (not hidden) named so.</summary>
        static void Fill(HtmlNode form, string name, string value)
        {
            var fields = Fields(form).Where(f => f.GetAttributeValue("name", "") == name && Type(f) != "hidden" && Type(f) != "submit").ToList();
            if (fields.Count == 0)
                throw new CommandException($"The form has no field '{name}' to fill in.");
            foreach (var field in fields)
            {
                switch (Type(field))
                {
                    case "checkbox":
                        if (value == "" || value == "0" || value == "off" || value == "false")
                            field.Attributes.Remove("checked");
                        else if (!field.Attributes.Contains("checked"))
                            field.Attributes.Add("checked", "checked");
                        break;
                    case "radio":
                        if (Value(field) == value) field.SetAttributeValue("checked", "checked"); else field.Attributes.Remove("checked");
                        break;
                    case "textarea":
                        field.InnerHtml = WebUtility.HtmlEncode(value);
                        break;
                    case "select":
                        var options = field.Descendants("option").ToList();
                        var chosen = options.FirstOrDefault(o => WebUtility.HtmlDecode(o.GetAttributeValue("value", null) ?? o.InnerText.Trim()) == value || o.InnerText.Trim() == value)
                            ?? throw new CommandException($"'{name}' has no option '{value}'.");
                        foreach (var o in options) o.Attributes.Remove("selected");
                        chosen.Attributes.Add("selected", "selected");
                        break;
                    default:
                        field.SetAttributeValue("value", WebUtility.HtmlEncode(value));
                        break;
                }
            }
        }

        /// <summary>The form's data set as a browser submits it: named fields in order, checked boxes only, the first submit button.</summary>
        static IEnumerable<KeyValuePair<string, string>> FormData(HtmlNode form)
        {
            var submitter = Fields(form).FirstOrDefault(f => Type(f) == "submit");
            foreach (var field in Fields(form))
            {
                var name = field.GetAttributeValue("name", "");
                var type = Type(field);
                if (name == "" || field.Attributes.Contains("disabled") || type == "file" || type == "reset" || type == "button" || type == "image")
                    continue;
                if (type == "submit" && field != submitter)
                    continue;
                if ((type == "checkbox" || type == "radio") && !field.Attributes.Contains("checked"))
                    continue;
                yield return new KeyValuePair<string, string>(name, Value(field));
            }
        }

        // ---- the app's capture scripts (WebViewScripts): the fields each reads, as its JSON result ----

        static string ScriptResult(string script, HtmlDocument doc)
        {
            JObject result;
            var sensor = Regex.Match(script, @"'sensor_pause_until_' \+ (.*?);");
            if (script == WebViewScripts.TRIGGER_ALERT_CAPTURE)
                result = AlertCapture(doc);
            else if (script == WebViewScripts.REPORT_LOCATION_JS)
                result = Read(doc, ("authenticity_token", ByName(doc, "authenticity_token")), ("commit", ByName(doc, "commit")),
                    ("location_group_id", ById(doc, "location_group_id")), ("report_date", ById(doc, "filter-start-date")),
                    ("report_locale", ByName(doc, "report_locale")), ("setting_id_for_report_name", ByName(doc, "setting_id_for_report_name")),
                    ("temperature_unit", ByName(doc, "temperature_unit")), ("utf8", ByName(doc, "utf8")));
            else if (sensor.Success && script == WebViewScripts.BUILD_SENSOR_UPDATE(sensor.Groups[1].Value))
                result = Read(doc, ("commit", ByName(doc, "commit")), ("utf8", ByName(doc, "utf8")),
                    ("pause", ById(doc, "sensor_pause_until_" + sensor.Groups[1].Value.Trim())));
            else
                return null;
            return result == null ? "null" : result.ToString(Formatting.None);
        }

        /// <summary>TRIGGER_ALERT_CAPTURE: the form of the first open modal, its hidden fields, checkboxes as '1'/'0' and trimmed textareas.</summary>
        static JObject AlertCapture(HtmlDocument doc)
        {
            foreach (var div in doc.DocumentNode.Descendants("div"))
            {
                if (div.GetAttributeValue("data-modal-open", null) != "true")
                    continue;
                var modalId = div.GetAttributeValue("data-modal-id", null);
                if (string.IsNullOrEmpty(modalId))
                    continue;
                var id = modalId.Substring(modalId.LastIndexOf('-') + 1);
                var form = doc.GetElementbyId("edit_alert_" + id);
                if (form == null)
                    return null;
                var result = new JObject { ["id"] = id };
                if (Csrf(doc) is string csrf)
                    result["csrf_token"] = csrf;
                foreach (var field in Fields(form))
                {
                    var name = field.GetAttributeValue("name", "");
                    if (field.Name == "input" && Type(field) == "checkbox")
                        result[name] = field.Attributes.Contains("checked") ? "1" : "0";
                    else if (field.Name == "input" && Type(field) == "hidden")
                        result[name] = Value(field);
                    else if (field.Name == "textarea")
                        result[name] = Value(field).Trim();
                }
                return result;
            }
            return null;
        }

        /// <summary>The named values (null where the page has no such element) and csrf_token when the page has one.</summary>
        static JObject Read(HtmlDocument doc, params (string Key, HtmlNode Node)[] fields)
        {
            var result = new JObject();
            foreach (var (key, node) in fields)
                result[key] = node == null ? null : Value(node);
            if (Csrf(doc) is string csrf)
                result["csrf_token"] = csrf;
            return result;
        }

        static HtmlNode ByName(HtmlDocument doc, string name) => doc.DocumentNode.Descendants().FirstOrDefault(n => n.GetAttributeValue("name", null) == name);

        static HtmlNode ById(HtmlDocument doc, string id) => doc.GetElementbyId(id);

        static string Csrf(HtmlDocument doc) =>
            doc.DocumentNode.Descendants("meta").FirstOrDefault(m => m.GetAttributeValue("name", null) == "csrf-token") is HtmlNode meta
                ? WebUtility.HtmlDecode(meta.GetAttributeValue("content", "")) : null;
    }
}
