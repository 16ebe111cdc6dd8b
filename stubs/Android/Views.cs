// Stand-in for Xamarin.Android's Android.Views: a view tree with the attach, detach and window
// visibility calls Android makes. Nothing is drawn; attaching and removing print a line instead.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.Views
{
    public partial class View
    {
        // One lock for the whole tree. Callbacks run outside it, since they call into code that
        // takes its own locks (the ad library calls back into the tree under its queue lock).
        internal static readonly object TreeLock = new object();

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        /// <summary>
        /// Setting this only stores the value, whereas Android would also hide or show the view and
        /// lay it out again.
        /// </summary>
        public ViewStates Visibility { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public ViewGroup Parent { get; internal set; }
        public bool IsAttachedToWindow { get; private set; }
        public bool VerticalScrollBarEnabled { get; set; }
        public ScrollbarStyles ScrollBarStyle { get; set; }

        // The game's own view reports 0x0 here, so the game falls back to its window size.
        public int Width
        {
            get { return 0; }
        }

        public int Height
        {
            get { return 0; }
        }

        protected virtual void OnAttachedToWindow()
        {
        }

        protected virtual void OnDetachedFromWindow()
        {
        }

        protected virtual void OnWindowVisibilityChanged(ViewStates visibility)
        {
        }

        public virtual bool OnTouchEvent(MotionEvent e)
        {
            return false;
        }

        /// <summary>
        /// What the view shows, for the line printed when it is added or removed.
        /// </summary>
        internal virtual string Describe()
        {
            return GetType().Name;
        }

        internal virtual void DispatchAttached()
        {
            lock (TreeLock)
            {
                if (IsAttachedToWindow)
                {
                    return;
                }
                IsAttachedToWindow = true;
            }
            Console.WriteLine("[android] added to window: " + Describe() + Placement());
            OnAttachedToWindow();
            // This stub always passes Visible right after attaching, while Android passes the
            // visibility of the window the view joins.
            OnWindowVisibilityChanged(ViewStates.Visible);
        }

        internal virtual void DispatchDetached()
        {
            lock (TreeLock)
            {
                if (!IsAttachedToWindow)
                {
                    return;
                }
                IsAttachedToWindow = false;
            }
            Console.WriteLine("[android] removed from window: " + Describe());
            OnWindowVisibilityChanged(ViewStates.Gone);
            OnDetachedFromWindow();
        }

        string Placement()
        {
            var lp = LayoutParameters as ViewGroup.MarginLayoutParams;
            return lp == null ? "" : " (" + lp.Width + "x" + lp.Height + " at " + lp.LeftMargin + "," + lp.TopMargin + ")";
        }
    }

    public partial class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context)
            : base(context)
        {
        }

        public int ChildCount
        {
            get { lock (TreeLock) return children.Count; }
        }

        public View GetChildAt(int index)
        {
            lock (TreeLock)
            {
                return index >= 0 && index < children.Count ? children[index] : null;
            }
        }

        public void AddView(View child)
        {
            AddView(child, null);
        }

        public void AddView(View child, LayoutParams layoutParams)
        {
            // Android throws for a null child and for a child that already has a parent. This stub
            // ignores a null child and adds an already parented one again, so the child can sit in
            // two groups' lists.
            if (child == null)
            {
                return;
            }
            bool attach;
            lock (TreeLock)
            {
                if (layoutParams != null)
                {
                    child.LayoutParameters = layoutParams;
                }
                children.Add(child);
                child.Parent = this;
                attach = IsAttachedToWindow;
            }
            if (attach)
            {
                child.DispatchAttached();
            }
        }

        public void RemoveView(View child)
        {
            if (child == null)
            {
                return;
            }
            lock (TreeLock)
            {
                if (!children.Remove(child))
                {
                    return;
                }
                child.Parent = null;
            }
            child.DispatchDetached();
        }

        internal override void DispatchAttached()
        {
            base.DispatchAttached();
            foreach (View child in Snapshot())
            {
                child.DispatchAttached();
            }
        }

        internal override void DispatchDetached()
        {
            base.DispatchDetached();
            foreach (View child in Snapshot())
            {
                child.DispatchDetached();
            }
        }

        // Callbacks may add or remove children while the tree is walked.
        List<View> Snapshot()
        {
            lock (TreeLock)
            {
                return new List<View>(children);
            }
        }

        public class LayoutParams
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public int Width;
            public int Height;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public int LeftMargin, TopMargin, RightMargin, BottomMargin;

            public MarginLayoutParams(int width, int height)
                : base(width, height)
            {
            }

            public void SetMargins(int left, int top, int right, int bottom)
            {
                LeftMargin = left;
                TopMargin = top;
                RightMargin = right;
                BottomMargin = bottom;
            }
        }
    }

    public enum ViewStates
    {
        Visible = 0, Invisible = 4, Gone = 8
    }

    public enum ScrollbarStyles
    {
        InsideOverlay = 0, InsideInset = 0x1000000, OutsideOverlay = 0x2000000, OutsideInset = 0x3000000
    }

    public enum MotionEventActions
    {
        Down = 0, Up = 1, Move = 2, Cancel = 3
    }

    public class MotionEvent
    {
        public MotionEventActions Action { get; private set; }
        public float X { get; private set; }
        public float Y { get; private set; }

        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState)
        {
            // The down time, event time and meta state are dropped here, whereas Android keeps
            // them on the event.
            return new MotionEvent { Action = action, X = x, Y = y };
        }
    }
}
