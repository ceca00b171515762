/*
 * Adapts parameterless async execute and can-execute delegates to the generic base command by
 * ignoring the command parameter.
 */
using System;
using System.Threading.Tasks;

namespace JaldeMex.ValraRio.Services
{
  public class AwaitableDelegateCommand : AwaitableDelegateCommand<object>
  {
    public AwaitableDelegateCommand(Func<Task> executeMethod)
      : base(o => executeMethod())
    {
    }

    public AwaitableDelegateCommand(Func<Task> executeMethod, Func<bool> canExecuteMethod)
      : base(o => executeMethod(), o => canExecuteMethod())
    {
    }
  }
}
