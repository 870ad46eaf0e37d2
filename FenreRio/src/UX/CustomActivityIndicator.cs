/*
 * Shows a 24×24 spinner that rotates while a caller-supplied operation runs on a background task,
 * then hides itself and may invoke a completion callback. StartAnimation makes the control
 * visible, starts a UI timer and runs the operation with a fresh cancellation token. Each timer
 * tick requests a repaint and advances the rotation angle, which OnPaint applies around the image
 * centre. When the task finishes, the continuation stops the timer and hides the control on the UI
 * thread. StopAnimation cancels the current token, stops the timer and resets the angle.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using System;
using System.Threading;
using System.Threading.Tasks;
using Rhino.UI;

namespace FenreRio.UX
{
    public class CustomActivityIndicator : Eto.Forms.Drawable
    {
        private UITimer m_animationTimer = new UITimer();
        private const double k_animationInterval = 0.1; // seconds
        private double m_currentRotation = 0;
        private double m_rotationPerSecond = 1.0;
        private double m_rotationStep = 18;
        private CancellationTokenSource m_tokenSource = new CancellationTokenSource();
        private Bitmap m_spinnerImage = Icons.spinner_zalmedex.ToEto();

        public Action CompletedCallback;

        public double RotationsPerSecond
        {
            get
            {
                return m_rotationPerSecond;
            }
            set
            {
                if (value > 0 && m_rotationPerSecond != value)
                {
                    m_rotationPerSecond = value;
                }
            }
        }

        public CustomActivityIndicator()
            : base(false)
        {
            this.Width = 24;
            this.Height = 24;
            // Degrees added per tick: 1.0 rotation per second at 0.1 s ticks gives 10 ticks per
            // second, so 360 / 10 = 36°. It is computed once here from the current value, which
            // overrides the field's initial 18.
            m_rotationStep = 360 / (m_rotationPerSecond / k_animationInterval);
            m_animationTimer.Interval = k_animationInterval;
            // The repaint is queued before the angle is advanced, so the paint may show either the
            // old or the new angle.
            m_animationTimer.Elapsed += (s,e) =>
            {
                Rhino.RhinoApp.InvokeOnUiThread(() => this.Invalidate());
                m_currentRotation += m_rotationStep;
            };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rhino.RhinoApp.InvokeOnUiThread(() => 
            {
                // Rotates about (12, 12), the centre of the 24×24 control: move the origin there,
                // rotate, then move it back.
                e.Graphics.TranslateTransform(12, 12);
                e.Graphics.RotateTransform((float)m_currentRotation);
                e.Graphics.TranslateTransform(-12, -12);
                e.Graphics.DrawImage(m_spinnerImage, new RectangleF(0, 0, m_spinnerImage.Width, m_spinnerImage.Height), e.ClipRectangle);
            });
        }

        public void StartAnimation(Action<CancellationToken> operation)
        {
            if (operation == null)
            {
                RhinoApp.WriteLine("Could not start indicator with empty operation");
                return;
            }
            // Each call gets its own token source, so an earlier StopAnimation does not cancel the
            // new run.
            m_tokenSource = new CancellationTokenSource();
            this.Visible = true;
            var task = Task
                .Run(() =>
                {
                    //setup timer
                    m_animationTimer.Start();
                    // The operation is expected to watch the token; cancelling only ends it early
                    // if the operation checks the token.
                    operation?.Invoke(m_tokenSource.Token);
                }, m_tokenSource.Token).ContinueWith(t =>
                {
                    m_animationTimer.Stop();
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        this.Visible = false;
                        // The callback is skipped if the task itself ended cancelled or faulted. If the
                        // operation returns normally after the token fires, the callback still
                        // runs.
                        if (t.IsCanceled)
                            return;
                        if (t.IsFaulted)
                        {
                            RhinoApp.WriteLine(t.Exception.GetBaseException().Message);
                            return;
                        }
                        if (CompletedCallback != null)
                            Rhino.RhinoApp.InvokeOnUiThread(() => { CompletedCallback.Invoke(); });
                    });
                }, TaskScheduler.Default);
        }

        /// <summary>
        /// Does not hide the control itself; the StartAnimation continuation hides it once the
        /// operation returns.
        /// </summary>
        public void StopAnimation()
        {
            m_tokenSource.Cancel();
            m_animationTimer.Stop();
            m_currentRotation = 0;
        }
    }
}
