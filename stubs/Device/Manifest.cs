// The device program: a stand-in for an Android device and a plain text renderer. This part reads the app's
// AndroidManifest.xml as the package installer does: the package, its version, the launcher activity and the
// receivers with their intent filters, each matched to its class in the app's assemblies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;

namespace AlnoVio.Stubs.Device
{
    public sealed class Manifest
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        public string Package { get; private set; }
        public string VersionName { get; private set; }
        public int VersionCode { get; private set; }
        /// <summary>The activity with the MAIN action and LAUNCHER category.</summary>
        public Type LauncherActivity { get; private set; }
        /// <summary>Activity classes by their manifest name.</summary>
        public IReadOnlyDictionary<Type, XElement> Activities { get; private set; }
        /// <summary>Receiver classes with the actions of their intent filters.</summary>
        public IReadOnlyList<(Type Receiver, string[] Actions)> Receivers { get; private set; }

        /// <summary>The manifest beside the program, else 003's in the source tree above it.</summary>
        public static string Locate()
        {
            var local = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
            if (File.Exists(local))
                return local;
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "AlnoVio.Cross.Droid", "AndroidManifest.xml");
                if (File.Exists(candidate))
                    return candidate;
            }
            throw new FileNotFoundException("AndroidManifest.xml not found beside the device program or in the source tree.");
        }

        public static Manifest Load(string path, Assembly appAssembly)
        {
            var doc = XDocument.Load(path);
            var root = doc.Root;
            var manifest = new Manifest
            {
                Package = (string)root.Attribute("package"),
                VersionName = (string)root.Attribute(AndroidNs + "versionName") ?? "1.0",
                VersionCode = int.TryParse((string)root.Attribute(AndroidNs + "versionCode"), out var code) ? code : 1,
            };
            var types = appAssembly.GetTypes();
            var application = root.Element("application");

            var activities = new Dictionary<Type, XElement>();
            foreach (var element in application.Elements("activity"))
            {
                var type = Find(types, (string)element.Attribute(AndroidNs + "name"));
                activities[type] = element;
                if (Actions(element).Contains("android.intent.action.MAIN")
                    && element.Elements("intent-filter").Elements("category").Any(c => (string)c.Attribute(AndroidNs + "name") == Intent.CategoryLauncher))
                    manifest.LauncherActivity = type;
            }
            manifest.Activities = activities;
            manifest.Receivers = application.Elements("receiver")
                .Select(e => (Find(types, (string)e.Attribute(AndroidNs + "name")), Actions(e)))
                .ToList();
            if (manifest.LauncherActivity == null)
                throw new InvalidOperationException("The manifest names no launcher activity.");
            return manifest;
        }

        /// <summary>Whether the manifest marks the activity noHistory (it leaves the stack once another starts).</summary>
        public bool NoHistory(Type activity) =>
            Activities.TryGetValue(activity, out var element) && (string)element.Attribute(AndroidNs + "noHistory") == "true";

        public string LaunchMode(Type activity) =>
            Activities.TryGetValue(activity, out var element) ? (string)element.Attribute(AndroidNs + "launchMode") : null;

        public string Label(Type activity) =>
            Activities.TryGetValue(activity, out var element) ? (string)element.Attribute(AndroidNs + "label") : null;

        static string[] Actions(XElement component) =>
            component.Elements("intent-filter").Elements("action").Select(a => (string)a.Attribute(AndroidNs + "name")).ToArray();

        /// <summary>The class the name stands for: the attribute's Name, else the lower-case namespace form plus the class name.</summary>
        static Type Find(Type[] types, string name)
        {
            foreach (var type in types)
            {
                var activity = type.GetCustomAttribute<ActivityAttribute>();
                if (activity?.Name == name)
                    return type;
                if (type.Namespace != null && type.Namespace.ToLowerInvariant() + "." + type.Name == name)
                    return type;
            }
            throw new InvalidOperationException("The manifest names " + name + ", which no class of the app is.");
        }
    }
}
