/*
 * A borderless dark Form that sizes everything in points times the scale S, draws its own
 * one-pixel frame and can be dragged by its top strip. Only controls placed through Add, Lbl or
 * Btn are recorded in page, so Clear leaves the title buttons alone. Hintergrundarbeit runs a job
 * on a background STA thread, keeps busy set meanwhile, and posts each progress report and the
 * result back to the window thread through ImFenster.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

// Grundlage aller Fenster: randlos und dunkel, Maße in Punkten (P und R rechnen sie in Pixel um),
// oben ein Titelbereich zum Ziehen, rechts oben Schließen (und im Hauptfenster Minimieren).
// Was mit Add, Lbl oder Btn dazukommt, ist Seiteninhalt; Clear räumt nur ihn wieder ab.
namespace DalveVik.Skins
{
    internal class NtFenster : Form
    {
        /// <summary>
        /// Computed once here, so a later change of the system scale does not resize an open
        /// window.
        /// </summary>
        public readonly float S;
        /// <summary>
        /// Read on every mouse press, so changing it later changes the drag area at once.
        /// </summary>
        public int TitelHoehe = 44;
        public readonly NtButton BtnClose, BtnMin;
        protected readonly List<Control> page = new List<Control>();
        protected bool busy;

        public NtFenster(int w, int h, bool hauptfenster)
        {
            S = Fenstermass.SystemSkala() * Draw.Faktor;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Farben.Nacht;
            ForeColor = Farben.Text;
            Font = Draw.Schrift(10f);
            DoubleBuffered = true;
            // Example: w = 400 at S = 1.5 gives a client width of 600 pixels.
            ClientSize = new Size(P(w), P(h));
            // Placed 44 points from the right edge with width 36, leaving an 8-point margin; the
            // minimize button at w - 86 ends 6 points before it.
            BtnClose = new NtButton { Text = "×", Bounds = R(w - 44, 8, 36, 28), AccessibleName = "Schließen", TabStop = false };
            BtnClose.Click += delegate { Close(); };
            Controls.Add(BtnClose);
            if (hauptfenster)
            {
                BtnMin = new NtButton { Text = "–", Bounds = R(w - 86, 8, 36, 28), AccessibleName = "Minimieren", TabStop = false };
                BtnMin.Click += delegate { WindowState = FormWindowState.Minimized; };
                Controls.Add(BtnMin);
            }
            // Only presses on the form surface itself arrive here, so clicks on child controls
            // inside the strip do not start a drag.
            MouseDown += delegate(object s, MouseEventArgs e) { if (e.Y < P(TitelHoehe)) DragWindow(s, e); };
        }

        /// <summary>
        /// Rounds half to even: 10 points at S = 1.25 is 12.5 and gives 12, while 36 points gives
        /// 45.
        /// </summary>
        public int P(float v) { return (int)Math.Round(v * S); }
        public Rectangle R(float x, float y, float w, float h) { return new Rectangle(P(x), P(y), P(w), P(h)); }

        /// <summary>Fenster mit der linken Maustaste verschieben, wie an einer Titelleiste.</summary>
        public void DragWindow(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // Capture is released first, then Windows is told the left button went down on a
            // caption, which starts its own move loop for the window.
            Native.ReleaseCapture();
            Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, (IntPtr)Native.HTCAPTION, IntPtr.Zero);
        }

        /// <summary>
        /// The control is parented and recorded before NachAdd runs, so the hook sees both; the
        /// same instance comes back typed as T.
        /// </summary>
        public T Add<T>(T c) where T : Control
        {
            Controls.Add(c);
            page.Add(c);
            NachAdd(c);
            return c;
        }

        protected virtual void NachAdd(Control c) { }

        public Label Lbl(string text, float x, float y, float w, float h, float size, bool bold, Color? color = null)
        {
            return Add(new Label
            {
                Text = text, Bounds = R(x, y, w, h), Font = Draw.Schrift(size, bold),
                ForeColor = color ?? Farben.Text, BackColor = Color.Transparent, UseMnemonic = false
            });
        }

        public NtButton Btn(string text, float x, float y, float w, bool primary, EventHandler klick, float h = 34)
        {
            NtButton b = Add(new NtButton { Text = text, Primary = primary, Bounds = R(x, y, w, h), AccessibleName = text });
            b.Click += klick;
            return b;
        }

        /// <summary>Entfernt den Seiteninhalt; Rahmen und Titelknöpfe bleiben.</summary>
        public void Clear()
        {
            // Disposing also takes each control out of Controls; page is emptied afterwards so it
            // holds no disposed controls.
            foreach (Control c in page.ToArray()) c.Dispose();
            page.Clear();
        }

        /// <summary>Führt die Arbeit in einem eigenen Faden aus; Fortschritt und Ergebnis kommen im Fenster-Faden an.</summary>
        public void Hintergrundarbeit(Func<Action<int, string>, Ergebnis> arbeit, Action<int, string> fortschritt, Action<Ergebnis> fertig)
        {
            busy = true;
            Thread t = new Thread(delegate()
            {
                Ergebnis r;
                // Reports are queued with BeginInvoke, so the worker never waits for the window
                // thread.
                try { r = arbeit(delegate(int v, string text) { ImFenster(delegate { fortschritt(v, text); }); }); }
                catch (OperationCanceledException) { r = new Ergebnis { Ok = false, Abgebrochen = true }; }
                catch (Exception e)
                {
                    Log.Schreiben("ARBEIT fehler " + e);
                    r = Ergebnis.Fehler(e.Message);
                }
                // busy is reset in the same posted call, so fertig already sees it false.
                ImFenster(delegate { busy = false; fertig(r); });
            }) { IsBackground = true };
            // Has to be set before Start.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        private void ImFenster(Action a)
        {
            // Nothing is posted once the form is disposed, and an InvalidOperationException from
            // BeginInvoke is swallowed, so a late report or result is dropped instead of failing
            // the worker thread.
            try { if (!IsDisposed) BeginInvoke(a); } catch (InvalidOperationException) { }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The frame sits at Width - 1 and Height - 1 so its right and bottom lines fall inside
            // the client area.
            e.Graphics.Clear(Farben.Nacht);
            using (Pen rand = new Pen(Farben.Rand, 1f))
                e.Graphics.DrawRectangle(rand, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
