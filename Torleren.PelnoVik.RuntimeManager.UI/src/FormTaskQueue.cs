/*
 * Runs tasks on the form's UI thread: Enqueue posts each task's Execute through BeginInvoke, so it
 * returns at once and the task runs later.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
  using System;
  using System.Windows.Forms;
  using Torleren.Platform.Tasks;

  //-----------------------------------------------------------------------------
  public class FormTaskQueue : BaseTaskQueue
  {
    private Form form;

    //-------------------------------------------------------------------------
    public FormTaskQueue(string name, Form form)
        : base(name, "Form")
    {
      this.form = form;
    }

    //-------------------------------------------------------------------------
    public override void Enqueue(ITask task)
    {
      // BeginInvoke throws if the form's window handle has not been created yet.
      form.BeginInvoke((Action)task.Execute);
    }
  }
}
