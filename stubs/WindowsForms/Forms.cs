// Plain stand-in for the few System.Windows.Forms types that Hello.WithWindow uses, compiled into
// the agent where the OS has no Windows Forms. There is no window system behind it: Application.Run
// raises Shown and returns once the form is closed. On Linux the STA call before it throws anyway.
namespace System.Windows.Forms
{
    public enum FormStartPosition { Manual, CenterScreen }
    public enum FormBorderStyle { None, FixedSingle, Fixed3D, FixedDialog, Sizable }
    public enum DockStyle { None, Top, Bottom, Left, Right, Fill }

    public class Control
    {
        public string Text { get; set; } = "";
        public List<Control> Controls { get; } = [];
    }

    public class Label : Control
    {
        public DockStyle Dock { get; set; }
        public System.Drawing.ContentAlignment TextAlign { get; set; }
    }

    public class Form : Control, IDisposable
    {
        private readonly ManualResetEventSlim closed = new();
        public FormStartPosition StartPosition { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool ShowInTaskbar { get; set; }
        public bool ControlBox { get; set; }
        public bool MaximizeBox { get; set; }
        public bool MinimizeBox { get; set; }
        public FormBorderStyle FormBorderStyle { get; set; }
        public IntPtr Handle => IntPtr.Zero;
        public event EventHandler? Shown;
        public void Close() => closed.Set();
        public void Dispose() => closed.Dispose();
        internal void Show() { Shown?.Invoke(this, EventArgs.Empty); closed.Wait(); }
    }

    public static class Application
    {
        public static void Run(Form form) => form.Show();
    }
}

namespace System.Drawing
{
    public enum ContentAlignment { TopLeft = 1, TopCenter = 2, TopRight = 4, MiddleLeft = 16, MiddleCenter = 32, MiddleRight = 64, BottomLeft = 256, BottomCenter = 512, BottomRight = 1024 }
}
