// Stand-in for the Android platform: the Java.Lang, Java.IO and Java.Util types 003 calls, over .NET.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Class Class => new Class(GetType());

        public void Dispose() { Dispose(true); }

        protected virtual void Dispose(bool disposing) { }

        public static implicit operator Object(string value) => value == null ? null : new String(value);

        public static implicit operator Object(int value) => new Integer(value);
    }

    public sealed class String : Object
    {
        readonly string value;

        public String(string value) { this.value = value; }

        public override string ToString() => value;
    }

    public sealed class Integer : Object
    {
        internal readonly int Value;

        public Integer(int value) { Value = value; }

        public static Class Type => new Class(typeof(int));

        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A Java class: its methods are the .NET type's methods, matched by name without case.</summary>
    public sealed class Class : Object
    {
        internal readonly System.Type Type;

        internal Class(System.Type type) { Type = type; }

        public Method GetMethod(string name, params Class[] parameterTypes)
        {
            var types = parameterTypes.Select(p => p.Type).ToArray();
            // Non-public methods match too, whereas Java's getMethod finds only public ones.
            var method = Type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)
                                     && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(types));
            if (method == null)
                throw new NoSuchMethodException(name);
            return new Method(method);
        }
    }

    public sealed class Method : Object
    {
        readonly MethodInfo method;

        internal Method(MethodInfo method) { this.method = method; }

        public Object Invoke(Object receiver, params Object[] args)
        {
            var values = args.Select(a => a is Integer i ? (object)i.Value : a is String s ? s.ToString() : a).ToArray();
            // A return value that is not a Java.Lang.Object, such as a string or an int, makes
            // this cast throw, whereas Java boxes it.
            return (Object)method.Invoke(receiver, values);
        }
    }

    public sealed class Runtime : Object
    {
        static readonly Runtime runtime = new Runtime();

        public static Runtime GetRuntime() => runtime;

        public long TotalMemory() => GC.GetGCMemoryInfo().HeapSizeBytes;

        public long FreeMemory() => Math.Max(0, TotalMemory() - GC.GetTotalMemory(false));

        public long MaxMemory() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
    }

    public sealed class StringBuilder : Object
    {
        readonly System.Text.StringBuilder builder = new System.Text.StringBuilder();

        public StringBuilder Append(string value) { builder.Append(value); return this; }

        public override string ToString() => builder.ToString();
    }

    public class Exception : System.Exception
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }

    public class SecurityException : Exception
    {
        public SecurityException(string message) : base(message) { }
    }

    public class NoSuchMethodException : Exception
    {
        public NoSuchMethodException(string message) : base(message) { }
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message) { }
    }
}

namespace Java.Util
{
    public enum CalendarField { Year = 1, Month = 2, DayOfMonth = 5, HourOfDay = 11, Minute = 12, Second = 13, Millisecond = 14 }

    /// <summary>A lenient calendar in the local time zone: fields are kept as set (months count from 0) and resolved when read.</summary>
    public sealed class Calendar : Java.Lang.Object
    {
        readonly int[] fields = new int[15];

        Calendar()
        {
            var now = DateTime.Now;
            fields[(int)CalendarField.Year] = now.Year;
            fields[(int)CalendarField.Month] = now.Month - 1;
            fields[(int)CalendarField.DayOfMonth] = now.Day;
            fields[(int)CalendarField.HourOfDay] = now.Hour;
            fields[(int)CalendarField.Minute] = now.Minute;
            fields[(int)CalendarField.Second] = now.Second;
            fields[(int)CalendarField.Millisecond] = now.Millisecond;
        }

        public static Calendar Instance => new Calendar();

        public void Set(CalendarField field, int value) => fields[(int)field] = value;

        public long TimeInMillis
        {
            get
            {
                var local = new DateTime(fields[(int)CalendarField.Year], 1, 1, 0, 0, 0, DateTimeKind.Local)
                    .AddMonths(fields[(int)CalendarField.Month])
                    .AddDays(fields[(int)CalendarField.DayOfMonth] - 1)
                    .AddHours(fields[(int)CalendarField.HourOfDay])
                    .AddMinutes(fields[(int)CalendarField.Minute])
                    .AddSeconds(fields[(int)CalendarField.Second])
                    .AddMilliseconds(fields[(int)CalendarField.Millisecond]);
                return new DateTimeOffset(local).ToUnixTimeMilliseconds();
            }
        }
    }

    public sealed class Locale : Java.Lang.Object
    {
        readonly CultureInfo culture;

        static Locale system = new Locale(CultureInfo.InstalledUICulture);

        Locale(CultureInfo culture) { this.culture = culture; }

        public Locale(string language, string country) : this(new CultureInfo(language + "-" + country)) { }

        /// <summary>The device's locale (this machine's, as LANG gives it); the app's own thread cultures leave it as it is.</summary>
        public static Locale Default { get => system; set => system = value; }

        public override string ToString() => culture.Name.Replace('-', '_');
    }

    public sealed class UUID : Java.Lang.Object
    {
        internal readonly Guid Value;

        UUID(Guid value) { Value = value; }

        /// <summary>
        /// Guid.Parse also accepts forms that Java's UUID.fromString rejects, such as 32 digits
        /// with no hyphens. Bad input throws FormatException rather than IllegalArgumentException.
        /// </summary>
        public static UUID FromString(string value) => new UUID(Guid.Parse(value));

        public override string ToString() => Value.ToString();
    }
}
