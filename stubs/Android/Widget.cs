// Stand-in for Xamarin.Android's Android.Widget (RelativeLayout, ImageView, TextView).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public partial class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context)
            : base(context)
        {
        }

        public new class LayoutParams : ViewGroup.MarginLayoutParams
        {
            public readonly List<LayoutRules> Rules = new List<LayoutRules>();

            public LayoutParams(int width, int height)
                : base(width, height)
            {
            }

            public void AddRule(LayoutRules verb)
            {
                // Each call appends, so a repeated verb is listed twice here; Android keeps one
                // slot per verb and overwrites it.
                Rules.Add(verb);
            }
        }
    }

    public enum LayoutRules
    {
        AlignParentLeft = 9, AlignParentTop = 10
    }

    public partial class ImageView : View
    {
        public ImageView(Context context)
            : base(context)
        {
        }

        public Drawable Drawable { get; private set; }

        public void SetImageDrawable(Drawable drawable)
        {
            Drawable = drawable;
            // A new image on a view already in the window is a change the player would see.
            if (IsAttachedToWindow)
            {
                Console.WriteLine("[android] " + Describe());
            }
        }

        internal override string Describe()
        {
            return "ImageView showing " + (Drawable == null ? "nothing" : Drawable.ToString());
        }
    }

    public partial class TextView : View
    {
        public enum BufferType
        {
            Normal, Spannable, Editable
        }

        public TextView(Context context)
            : base(context)
        {
        }

        public string Text { get; private set; } = "";
        public IMovementMethod MovementMethod { get; set; }

        public void SetText(ISpanned text, BufferType type)
        {
            // The spans are flattened to plain text and the buffer type is ignored, whereas
            // Android keeps the styled text in a buffer of that type.
            Text = text.ToString();
        }

        // Size and colour have nothing to draw on here.
        public void SetTextSize(ComplexUnitType unit, float size)
        {
        }

        public void SetTextColor(ColorStateList colors)
        {
        }

        internal override string Describe()
        {
            return "TextView: " + Text;
        }
    }
}
