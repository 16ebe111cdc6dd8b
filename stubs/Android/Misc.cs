// Stand-ins for the smaller Xamarin.Android namespaces: Android.Net, Android.OS, Android.Util,
// Android.Webkit, Android.Runtime, Android.Provider, Android.Text and Android.Resource.
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Android.Net
{
    public class Uri
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public override string ToString()
        {
            return text;
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }
}

namespace Android.Util
{
    public enum ComplexUnitType
    {
        Px, Dip, Sp, Pt, In, Mm
    }
}

namespace Android.Webkit
{
    // Nothing from Android.Webkit is used; the namespace only has to exist for its using line.
    public class WebViewClient
    {
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        // Resource ids are fixed numbers here; there is nothing to update.
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            /// <summary>
            /// A stable id per machine, from its name, in the 16 hex digits of an Android ID.
            /// </summary>
            public static string GetString(Android.Content.ContentResolver resolver, string name)
            {
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName));
                return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
            }
        }
    }
}

namespace Android.Text
{
    public interface ISpanned
    {
    }

    public static class Html
    {
        /// <summary>
        /// Keeps the text the HTML shows: tags dropped, entities decoded, white space collapsed.
        /// </summary>
        public static ISpanned FromHtml(string source)
        {
            string text = WebUtility.HtmlDecode(Regex.Replace(source, "<[^>]*>", " "));
            return new Spanned(Regex.Replace(text, @"\s+", " ").Trim());
        }

        class Spanned : ISpanned
        {
            readonly string text;

            public Spanned(string text)
            {
                this.text = text;
            }

            public override string ToString()
            {
                return text;
            }
        }
    }
}

namespace Android.Text.Method
{
    public interface IMovementMethod
    {
    }

    public class ScrollingMovementMethod : IMovementMethod
    {
    }
}

namespace Android
{
    public static class Resource
    {
        public static class Attribute
        {
            public const int StateFocused = 16842908;
            public const int StatePressed = 16842919;
            public const int StateEnabled = 16842910;
        }
    }
}
