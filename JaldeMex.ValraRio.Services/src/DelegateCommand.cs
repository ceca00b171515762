/*
 * Adapts parameterless execute and can-execute delegates to the DelegateCommand<object> base by
 * wrapping them in lambdas that ignore the command parameter.
 */
using System;
using JaldeMex.Common.Util;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// A UICommand without CommandParameter.
    /// </summary>
    public class DelegateCommand : DelegateCommand<object>
    {
        public DelegateCommand(Action executeMethod)
            : base(o => executeMethod())
        {
        }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
            : base(o => executeMethod(), o => canExecuteMethod())
        {
        }
    }
}
