/*
 * Turns alarm commands into tasks on one shared task queue: each command type goes to a matching
 * command-host call, and the host's status and result are copied onto the task returned to the
 * caller. Messages from peers enter through HandleAlarmCommandMessage. It builds a command from
 * the message, runs it through ExecuteCommand, and replies with a completion message carrying the
 * status and the result as text. Subclasses supply the steps for filtered commands and for adding
 * events. Each iterative method yields the host task first and reads its Prop2 only after that
 * yield, so the order of those steps matters.
 */
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;
using JaldeMex.Alarm.PlatformMessages;
using JaldeMex.Alarm.Server.Model.Interfaces;
using JaldeMex.AlmCommon;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
	public abstract class AlarmCommandProcessorBase : IAlarmCommandProcessor
	{
		private readonly ITaskQueue taskQueue;
		private readonly IAlarmTransitionManagerCommandHost commandHost;
		private readonly IAlarmSummarySubscriptionFactory alarmSummarySubFactory;
		/// <summary>
		/// Its int return value becomes Prop1 of the task built by ExecuteCommand(command,
		/// objectIds).
		/// </summary>
		protected abstract int ExecuteFilteredCommand(IAlarmCommand command, IEnumerable<int> objectIds);
		/// <summary>
		/// Called only for Add commands, inside a plain task; its status is the whole result.
		/// </summary>
		protected abstract CommandStatus AddEvent(IAlarmCommand command);
		protected AlarmCommandProcessorBase(ITaskQueue taskQueue, IAlarmTransitionManagerCommandHost commandHost, IAlarmSummarySubscriptionFactory alarmSummarySubFactory)
		{
			this.taskQueue = taskQueue;
			this.commandHost = commandHost;
			this.alarmSummarySubFactory = alarmSummarySubFactory;
		}
		public ITask<int> ExecuteCommand(IAlarmCommand command, IEnumerable<int> objectIds)
		{
			return new Task<int>(taskQueue, t =>
			{
				t.Prop1 = ExecuteFilteredCommand(command, objectIds);
			});
		}
		/// <summary>
		/// Any command type without a case returns null instead of a task, so callers must check
		/// for null, as ExecuteCommandFromPeerTasks does.
		/// </summary>
		public ITask<CommandStatus, IConvertible> ExecuteCommand(IAlarmCommand command)
		{
			switch (command.TypeofCommand)
			{
				// Add is the only type run as a plain task; Prop2 is never set for it.
				case AlarmCommandType.Add:
					return new Task<CommandStatus, IConvertible>(taskQueue, t =>
					{
						t.Prop1 = AddEvent(command);
					});
				case AlarmCommandType.Comment:
					return new IterativeTask<CommandStatus, IConvertible>(taskQueue, t =>
					{
						return AddComment(t, command);
					});
				case AlarmCommandType.Append:
					return new IterativeTask<CommandStatus, IConvertible>(taskQueue, t =>
					{
						return AppendSummaryRecord(t, command);
					});
				case AlarmCommandType.Split:
					return new IterativeTask<CommandStatus, IConvertible>(taskQueue, t =>
					{
						return SplitSummaryRecord(t, command);
					});
				case AlarmCommandType.Delete:
					return new IterativeTask<CommandStatus, IConvertible>(taskQueue, t =>
					{
						return DeleteSummaryRecords(t, command);
					});
				case AlarmCommandType.SetTime:
					return new IterativeTask<CommandStatus, IConvertible>(taskQueue, t =>
					{
						return SetSummaryTime(t, command);
					});
				case AlarmCommandType.SetTimeMs:
					return new IterativeTask<CommandStatus, IConvertible>(taskQueue, t =>
					{
						return SetSummaryTimeMs(t, command);
					});
				default:
					return null;
			}
		}
		public ITask HandleAlarmCommandMessage(SessionProxy sender, IMessage message)
		{
			return new IterativeTask(taskQueue, t =>
			{
				// The message must be an AlarmCommandMessage; the cast is made when the task body
				// runs, and any other type throws there.
				return ExecuteCommandFromPeerTasks(sender, (AlarmCommandMessage)message);
			});
		}
		private static bool IsSummaryRecordId(string recordId)
		{
			// Routes by the first character only: "A17" goes to the summary host calls, "E5" goes
			// to the event journal. A null id throws.
			return recordId.StartsWith("A") || recordId.StartsWith("I") || recordId.StartsWith("S");
		}
		private IEnumerator<ITask> AddComment(ITask<CommandStatus, IConvertible> parentTask, IAlarmCommand command)
		{
			// Only the first record id is used, and an empty RecordIds array throws here.
			string recordId = command.RecordIds[0];
			if (IsSummaryRecordId(recordId))
			{
				ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> commandTask = commandHost.SetComment(recordId, command.Comment, alarmSummarySubFactory.GetSubscription(), command.User, command.Address);
				yield return commandTask;
				parentTask.Prop1 = commandTask.Prop2.Status;
				parentTask.Prop2 = commandTask.Prop2.CommandResult;
			}
			else
			{
				ITask<EventJournalCommandRequestArgs, EventJournalCommandResultArgs> commandTask = commandHost.AddEventJournalComment(recordId, command.Comment, command.User, command.Address);
				yield return commandTask;
				parentTask.Prop1 = commandTask.Prop2.Status;
				parentTask.Prop2 = commandTask.Prop2.CommandResult;
			}
		}
		private IEnumerator<ITask> AppendSummaryRecord(ITask<CommandStatus, IConvertible> parentTask, IAlarmCommand command)
		{
			// Both extra time arguments are the Unix epoch in UTC and both text arguments are
			// empty; only the tag and the alarm time come from the command.
			DateTime jan1St = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> commandTask = commandHost.Append(command.Tag, command.AlarmTime, jan1St, jan1St, string.Empty, string.Empty, alarmSummarySubFactory.GetSubscription(), command.User, command.Address);
			yield return commandTask;
			parentTask.Prop1 = commandTask.Prop2.Status;
			parentTask.Prop2 = commandTask.Prop2.CommandResult;
		}
		private IEnumerator<ITask> SplitSummaryRecord(ITask<CommandStatus, IConvertible> parentTask, IAlarmCommand command)
		{
			ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> commandTask = commandHost.Split(command.RecordIds[0], command.AlarmTime, alarmSummarySubFactory.GetSubscription(), command.User, command.Address);
			yield return commandTask;
			parentTask.Prop1 = commandTask.Prop2.Status;
			parentTask.Prop2 = commandTask.Prop2.CommandResult;
		}
		private IEnumerator<ITask> DeleteSummaryRecords(ITask<CommandStatus, IConvertible> parentTask, IAlarmCommand command)
		{
			// An empty id list gives BadParameters without calling the host. In every branch of
			// this method Prop2 stays unset.
			if (command.RecordIds.Length == 0)
			{
				parentTask.Prop1 = CommandStatus.BadParameters;
			}
			else
			{
				IAlarmSummarySubscription subscription = alarmSummarySubFactory.GetSubscription();
				if (command.RecordIds.Length == 1)
				{
					// With a single id, the host's status is passed through unchanged.
					ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> commandTask = commandHost.Delete(command.RecordIds[0], subscription, command.User, command.Address);
					yield return commandTask;
					parentTask.Prop1 = commandTask.Prop2.Status;
				}
				else
				{
					// ToList creates every delete task exactly once. Select is lazy, so without it
					// the joined tasks and the tasks checked by All below would be new Delete
					// calls each time the sequence is enumerated.
					List<ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs>> commandTasks = command.RecordIds.Select(id => commandHost.Delete(id, subscription, command.User, command.Address)).ToList();
					// The fork-join task is given the list's enumerator of delete tasks and is
					// yielded, so statuses are read only after that point.
					yield return new ForkJoinTask(taskQueue, t =>
					{
						return commandTasks.GetEnumerator();
					});
					// All Ok gives Ok, all BadParameters gives BadParameters, and any mix, such as
					// two Ok and one BadParameters, gives Failure.
					if (commandTasks.All(t => t.Prop2.Status == CommandStatus.Ok))
					{
						parentTask.Prop1 = CommandStatus.Ok;
						yield break;
					}
					if (commandTasks.All(t => t.Prop2.Status == CommandStatus.BadParameters))
					{
						parentTask.Prop1 = CommandStatus.BadParameters;
						yield break;
					}
					parentTask.Prop1 = CommandStatus.Failure;
				}
			}
		}
		private IEnumerator<ITask> SetSummaryTime(ITask<CommandStatus, IConvertible> parentTask, IAlarmCommand command)
		{
			ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> commandTask = commandHost.SetTime(command.RecordIds[0], command.AlarmTimeType, command.AlarmTime, alarmSummarySubFactory.GetSubscription(), command.User, command.Address);
			yield return commandTask;
			parentTask.Prop1 = commandTask.Prop2.Status;
			parentTask.Prop2 = commandTask.Prop2.CommandResult;
		}
		/// <summary>
		/// Same as SetSummaryTime except that it passes AlarmTimeMs instead of AlarmTime.
		/// </summary>
		private IEnumerator<ITask> SetSummaryTimeMs(ITask<CommandStatus, IConvertible> parentTask, IAlarmCommand command)
		{
			ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> commandTask = commandHost.SetTimeMs(command.RecordIds[0], command.AlarmTimeType, command.AlarmTimeMs, alarmSummarySubFactory.GetSubscription(), command.User, command.Address);
			yield return commandTask;
			parentTask.Prop1 = commandTask.Prop2.Status;
			parentTask.Prop2 = commandTask.Prop2.CommandResult;
		}
		private IEnumerator<ITask> ExecuteCommandFromPeerTasks(SessionProxy sender, AlarmCommandMessage message)
		{
			CommandStatus commandStatus;
			string commandResultString;
			// A session that is not authenticated gets BadParameters and no command is run.
			if (sender.AuthenticationLevel == SessionAuthenticationLevel.Authenticated)
			{
				// The message's RecordId array becomes RecordIds, and message.Time fills both Time
				// and, through its DateTime, AlarmTime.
				IAlarmCommand command = new SimpleAlarmCommand(message.TypeOfCommand)
				{
					Message = message.Message,
					Comment = message.Comment,
					Tag = message.Tag,
					Time = message.Time,
					AlarmTime = message.Time.DateTime,
					AlarmTimeMs = message.TimeMs,
					AlarmTimeType = message.TimeType,
					User = message.User,
					Address = message.Address,
					RecordIds = message.RecordId
				};
				ITask<CommandStatus, IConvertible> task = ExecuteCommand(command);
				if (task == null)
				{
					commandStatus = CommandStatus.BadParameters;
					commandResultString = string.Empty;
				}
				else
				{
					yield return task;
					commandStatus = task.Prop1;
					// The result is formatted with the invariant culture, so its text does not
					// depend on the server locale; a null result becomes an empty string.
					commandResultString = (((task.Prop2 == null) ? string.Empty : task.Prop2.ToString((IFormatProvider)CultureInfo.InvariantCulture)));
				}
			}
			else
			{
				commandStatus = CommandStatus.BadParameters;
				commandResultString = string.Empty;
			}
			// The reply is sent only while the session is connected, otherwise the outcome is
			// dropped. TaskId and Handle are echoed back from the request.
			if (sender.State == ConnectionState.Connected)
			{
				sender.Send(new AlarmCommandCompletedMessage(message.TaskId, message.Handle, commandStatus, commandResultString));
			}
		}
	}
}
