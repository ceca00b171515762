/*
 * Builds warning message-box tasks, titled with the runtime manager's title text, that run on the
 * given queue.
 */
using System.Windows.Forms;

namespace Torleren.PelnoVik.RuntimeManager
{
  using Torleren.Platform.Tasks;

  public class NonModalWarningManager
  {
    private ITaskQueue taskQueue;

    public NonModalWarningManager(ITaskQueue taskQueue)
    {
      this.taskQueue = taskQueue;
    }

    public ITask ShowMessage(string message)
    {
      // The task is only created here, so the caller must enqueue it.
      return new Task(
        taskQueue,
        t => MessageBox.Show(message, RuntimeManager.Instance.TitleText, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1));
    }
  }
}
