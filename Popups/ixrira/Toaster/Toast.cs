/*
 * Maps duration, theme and type choices onto ToastForm's constructor arguments and shows a toast
 * near the top middle of a context control, which also becomes the host whose moves close it.
 */
namespace ixrira.Toaster
{
    using System.Windows.Forms;
    using System.Drawing;
    using Popups;
    public enum ToastDuration
    {
        SHORT,
        LONG,
        INDEFINITE
    }
    public enum ToastTheme
    {
        LIGHT,
        DARK
    }
    public enum ToastType
    {
        INFO,
        ERROR
    }
    public static class Toast
    {
        static ToastForm dialog;


        public static void show(Control context, string title, ToastType type, ToastDuration length, ToastTheme theme = ToastTheme.LIGHT, bool fixlowerdpi = false)
        {
            bool error = false;
            if (type == ToastType.ERROR) { error = true; }
            // Centers the 310-pixel-wide toast on the context width: a width of 800 gives 400 -
            // 155 = 245.
            int x = context.Width /2 - 155;
            int y = 200;
            Point p = new Point(x, y);
            bool dark = false;
            if (theme == ToastTheme.DARK) { dark = true; }
            int seconds = 7;
            switch (length)
            {
                case ToastDuration.SHORT: seconds = 2; break;
                case ToastDuration.LONG: seconds = 5; break;
                // -1 tells ToastForm to start no lifetime timer.
                case ToastDuration.INDEFINITE: seconds = -1; break;
            }
            // An empty message stays under the tooltip threshold, so no tooltip is added; the
            // static field keeps only the latest toast.
            dialog = new ToastForm(title, "", error, p, context, seconds, dark );
            dialog.Show();

        }

    }

    

}
