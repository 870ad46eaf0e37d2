using System;
using System.Threading;
using Rhino;
using Rhino.UI;
using Eto.Forms;
using Eto.Drawing;
using IxdeTo;

namespace FenreRio.UX
{
  /// <summary>
  /// Dialog that prevents all UI interaction while the analysis is running, by construction.
  /// Forces the user to wait for what may be interpreted as a blocking computation.
  /// Reactiveness of the application sends a clear signal to the user.
  /// </summary>
  public class BlockingDialog : PatternNodeEtoDialog
  {
    // Parameterless callback used to close the dialog from the UI thread
    delegate void FormClosedHandler();
    FormClosedHandler CloseHandler;

    public enum TerminationStatus
    {
      Cancelled,
      RunToCompletion
    }
    public CancellationTokenSource TokenSource { get; set; }
    public System.Threading.Tasks.Task BackgroundTask { get; set; }
    /// <summary>
    /// Defaults to Cancelled so any close that is not a completed run, including the window close
    /// box, reports Cancelled.
    /// </summary>
    public TerminationStatus TaskStatus { get; private set; } = TerminationStatus.Cancelled;

    protected Label m_label;
    protected Button m_abortBtn;
    protected ProgressBar m_progressBar;

    private const int ControlsPadding = 10;
    private const int WinWidth = 382;
    private const int LabelHeight = 35;

    public BlockingDialog()
    {
      Topmost = true;

      InitializeComponent();

      m_abortBtn.Click += OnManualAssessClick;
      CloseHandler += delegate { this.Close(); };
      // Any close that is not a completed run stops the job.
      this.Closed += delegate { if (TaskStatus != TerminationStatus.RunToCompletion) TokenSource.Cancel(); };

      // Call the StartTask function when Load event is triggered
      this.Load += StartTask;
    }

    /// <summary>
    /// Assigns A default form button to the form.
    /// </summary>
    public override void SetDefaultButton()
    {
      // Making Abort the default button lets Enter cancel the job.
      DefaultButton = m_abortBtn; // DefaultButton is a property of Form
    }

    /// <summary>
    /// Starts the form task, i.e. the analysis task.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void StartTask(object sender, EventArgs e)
    {
      // BackgroundTask must be an unstarted task and TokenSource must be set before the dialog
      // loads; starting it in Load ties the job's lifetime to the shown window.
      BackgroundTask.Start(); // Start the split task
      BackgroundTask.ContinueWith(t =>
      {
        // ContinueWith is the callback of the task
        // if cancellation was not requested, close the window
        if (!TokenSource.IsCancellationRequested)
        {
          // Runs the inner lambda function and close the window
          if (t.IsFaulted)
            RhinoApp.WriteLine(t.Exception.GetBaseException().Message);
          else
            TaskStatus = TerminationStatus.RunToCompletion;
          // ContinueWith runs off the UI thread, so closing must be marshalled back; after an
          // Abort the token is already cancelled and this path is skipped, leaving the status
          // Cancelled.
          RhinoApp.InvokeOnUiThread(CloseHandler);
        }
      });
    }


    private void OnManualAssessClick(object sender, EventArgs e)
    {
      // Status is set before cancelling so the continuation, which checks the token, cannot
      // overwrite it with RunToCompletion.
      TaskStatus = TerminationStatus.Cancelled;
      TokenSource.Cancel();
      Close();
    }

    protected override void MapEvents() { }
    protected override void FillForm() { }

    public ProgressBar ProgressBar
    {
      get { return m_progressBar; }
    }

    /// <summary>
    /// A dialog that blocks all interactions.
    /// </summary>
    private void InitializeComponent()
    {
      Width = WinWidth;

      m_abortBtn = new Button { ID = "m_abortBtn" };
      m_abortBtn.Text = I18n.Tr("Abort");

      m_label = new Label { Height = LabelHeight, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };

      m_progressBar = new ProgressBar();

      // Lays out the content
      //=====================
      Padding = ControlsPadding;
      // Any nested layouts don't have padding or spacing
      var layout = new TableLayout { Spacing = new Size(ControlsPadding, ControlsPadding) };

      layout.Rows.Add(m_label);
      layout.Rows.Add(m_progressBar);

      var cancelButtonLayout = new TableLayout
      {
        Spacing = new Size(5, 5),
        Rows =
        {
          TableLayout.Horizontal(null, m_abortBtn)
        }
      };

      layout.Rows.Add(cancelButtonLayout);

      Content = layout;
    }
  }
}
