/*
 * Connects a runtime manager session to callers that work with plain integer message codes. Start
 * attaches the proxy, registers RuntimeManagerMessageHandler for RuntimeManagerMessage, and then
 * blocks on the kernel task queue until the session's first connect attempt finishes. Stop removes
 * the handler and the attachment, blocks until the session stops, and releases the queue. The two
 * Send overloads turn an integer code into a RuntimeManagerMessageType, build a plain or
 * timestamped message, and send it only while the state is Connected. Two switch tables map codes
 * 0 to 28 to and from message types, and each throws InvalidOperationException for any value it
 * does not list.
 */
using System;
using Torleren.PelnoVik.InterProcessComms;
using Torleren.PelnoVik.PlatformMessages;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;
using Torleren.PelnoVik.Kernel;

namespace Torleren.PelnoVik.PlatformPipes
{
    public partial class PlatformRuntimeManagerSessionProxy : RuntimeManagerSessionProxy
    {
        public void Start()
        {
            // The cast requires TaskQueue to be a KernelTaskQueue; any other queue type throws
            // InvalidCastException here, before anything is attached or registered.
            var kernelTaskQueue = (KernelTaskQueue)this.TaskQueue;

            // Attaching and registering before the session starts means messages that arrive once
            // the first connection is made already reach the handler.
            this.Attach();
            this.RegisterReceivedMessageHandler(typeof(RuntimeManagerMessage), RuntimeManagerMessageHandler);

            // Blocks the calling thread until the task from StartAndWaitForFirstConnectAttempt has
            // run on the kernel queue, so Start returns only after that first attempt is over.
            kernelTaskQueue.KerBackDoorEnqueueAndWait(this.StartAndWaitForFirstConnectAttempt(), false);
            // Keeps the proxy reachable until this point, so the garbage collector cannot reclaim
            // it while the blocking wait above is still running.
            GC.KeepAlive(this);
        }

        public void Stop()
        {
            var kernelTaskQueue = (KernelTaskQueue)this.TaskQueue;

            // Undoes Start in reverse order: the handler and the attachment are removed before the
            // session itself is stopped.
            this.UnregisterReceivedMessageHandler(typeof(RuntimeManagerMessage));
            this.Detach();

            // Waits for the session's stop task to finish on the queue before that queue is
            // released on the next line.
            kernelTaskQueue.KerBackDoorEnqueueAndWait(this.Session.Stop(), false);

            // The queue is released only after the stop has completed, so no queued stop work is
            // left pending on it.
            KernelTaskQueue.Release(kernelTaskQueue);
            GC.KeepAlive(this);
        }

        public void Send(int msgType, int intField, string stringField, DateTime timestamp)
        {
            // When the state is not Connected the message is dropped silently, with no exception,
            // no queuing and no return value that tells the caller.
            if (this.State == ConnectionState.Connected)
            {
                // IntToMessageType throws for codes outside 0 to 28, but only on this connected
                // path; while disconnected an invalid code is never checked and the call does
                // nothing.
                var msg = new RuntimeManagerTimestampedMessage(IntToMessageType(msgType), intField, stringField, timestamp);
                this.Send(msg);
            }
        }

        public void Send(int msgType, int intField, string stringField)
        {
            if (this.State == ConnectionState.Connected)
            {
                // Same conversion and state check as the timestamped overload, but this builds a
                // message without a timestamp.
                var msg = new RuntimeManagerMessage(IntToMessageType(msgType), intField, stringField);
                this.Send(msg);
            }
        }

        /// <summary>
        /// Inverse of IntToMessageType, and the two tables must agree for a round trip to work: for
        /// example, AlarmAck gives 17, and IntToMessageType(17) gives AlarmAck again.
        /// </summary>
        int MessageTypeToInt(RuntimeManagerMessageType type)
        {
            int result;
            switch (type)
            {
                case RuntimeManagerMessageType.ServerConfiguration_Current:
                    result = 0;
                    break;

                case RuntimeManagerMessageType.ServerConfiguration_Update:
                    result = 1;
                    break;

                case RuntimeManagerMessageType.Shutdown_Current:
                    result = 2;
                    break;

                case RuntimeManagerMessageType.Shutdown_Update:
                    result = 3;
                    break;

                case RuntimeManagerMessageType.LocalVariable_Current:
                    result = 4;
                    break;

                case RuntimeManagerMessageType.LocalVariable_Update:
                    result = 5;
                    break;

                case RuntimeManagerMessageType.StandbyMasterCount_Current:
                    result = 6;
                    break;

                case RuntimeManagerMessageType.StandbyMasterCount_Update:
                    result = 7;
                    break;

                case RuntimeManagerMessageType.RedundancyGroupMemberRequest:
                    result = 8;
                    break;

                case RuntimeManagerMessageType.RedundancyGroupMemberResponse:
                    result = 9;
                    break;

                case RuntimeManagerMessageType.MailboxReceived:
                    result = 10;
                    break;

                case RuntimeManagerMessageType.AlarmActiveNotification:
                    result = 11;
                    break;

                case RuntimeManagerMessageType.AlarmUnackNotification:
                    result = 12;
                    break;

                case RuntimeManagerMessageType.AlarmFilterNotification:
                    result = 13;
                    break;

                case RuntimeManagerMessageType.AlarmCountNotification:
                    result = 14;
                    break;

                case RuntimeManagerMessageType.AlarmReconcileRequest:
                    result = 15;
                    break;

                case RuntimeManagerMessageType.AlarmPointsRequest:
                    result = 16;
                    break;

                case RuntimeManagerMessageType.AlarmAck:
                    result = 17;
                    break;

                case RuntimeManagerMessageType.ReportingMedia_Current:
                    result = 18;
                    break;

                case RuntimeManagerMessageType.ReportingMedia_Update:
                    result = 19;
                    break;

                case RuntimeManagerMessageType.ChangesViewMailboxEvent:
                    result = 20;
                    break;

                case RuntimeManagerMessageType.ChangesConfigurationRequest:
                    result = 21;
                    break;

                case RuntimeManagerMessageType.ClientServerMessage:
                    result = 22;
                    break;

                case RuntimeManagerMessageType.ClearModifiedMessage:
                    result = 23;
                    break;

                // The last five cases are not in numeric order: AlarmStateNotification is listed
                // first but has the highest code, 28, and AlarmStateChangeRequest has 24. The code
                // comes from this table, not from case order.
                case RuntimeManagerMessageType.AlarmStateNotification:
                    result = 28;
                    break;
                case RuntimeManagerMessageType.AlarmStateChangeRequest:
                    result = 24;
                    break;
                case RuntimeManagerMessageType.BulkAlarmValueChange:
                    result = 25;
                    break;
                case RuntimeManagerMessageType.AlarmReconcileV2Request:
                    result = 26;
                    break;
                case RuntimeManagerMessageType.AlarmsV2MasterRequest:
                    result = 27;
                    break;
                default:
                    // Any member not listed, or a value cast into the enum that has no member,
                    // ends up here. A new message type needs a case here and a case in
                    // IntToMessageType with the same code.
                    throw new InvalidOperationException(string.Format("Unhandled runtime manager message of type {0}", type));
            }

            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Accepts only 0 to 28. For example, 25 yields BulkAlarmValueChange, while 29 or -1 falls
        /// to the default case and throws.
        /// </summary>
        RuntimeManagerMessageType IntToMessageType(int intType)
        {
            RuntimeManagerMessageType result;
            switch (intType)
            {
                case 0:
                    result = RuntimeManagerMessageType.ServerConfiguration_Current;
                    break;

                case 1:
                    result = RuntimeManagerMessageType.ServerConfiguration_Update;
                    break;

                case 2:
                    result = RuntimeManagerMessageType.Shutdown_Current;
                    break;

                case 3:
                    result = RuntimeManagerMessageType.Shutdown_Update;
                    break;

                case 4:
                    result = RuntimeManagerMessageType.LocalVariable_Current;
                    break;

                case 5:
                    result = RuntimeManagerMessageType.LocalVariable_Update;
                    break;

                case 6:
                    result = RuntimeManagerMessageType.StandbyMasterCount_Current;
                    break;

                case 7:
                    result = RuntimeManagerMessageType.StandbyMasterCount_Update;
                    break;

                case 8:
                    result = RuntimeManagerMessageType.RedundancyGroupMemberRequest;
                    break;

                case 9:
                    result = RuntimeManagerMessageType.RedundancyGroupMemberResponse;
                    break;

                case 10:
                    result = RuntimeManagerMessageType.MailboxReceived;
                    break;

                case 11:
                    result = RuntimeManagerMessageType.AlarmActiveNotification;
                    break;

                case 12:
                    result = RuntimeManagerMessageType.AlarmUnackNotification;
                    break;

                case 13:
                    result = RuntimeManagerMessageType.AlarmFilterNotification;
                    break;

                case 14:
                    result = RuntimeManagerMessageType.AlarmCountNotification;
                    break;

                case 15:
                    result = RuntimeManagerMessageType.AlarmReconcileRequest;
                    break;

                case 16:
                    result = RuntimeManagerMessageType.AlarmPointsRequest;
                    break;

                case 17:
                    result = RuntimeManagerMessageType.AlarmAck;
                    break;

                case 18:
                    result = RuntimeManagerMessageType.ReportingMedia_Current;
                    break;

                case 19:
                    result = RuntimeManagerMessageType.ReportingMedia_Update;
                    break;

                case 20:
                    result = RuntimeManagerMessageType.ChangesViewMailboxEvent;
                    break;

                case 21:
                    result = RuntimeManagerMessageType.ChangesConfigurationRequest;
                    break;

                case 22:
                    result = RuntimeManagerMessageType.ClientServerMessage;
                    break;

                case 23:
                    result = RuntimeManagerMessageType.ClearModifiedMessage;
                    break;
                case 24:
                    result = RuntimeManagerMessageType.AlarmStateChangeRequest;
                    break;
                case 25:
                    result = RuntimeManagerMessageType.BulkAlarmValueChange;
                    break;
                case 26:
                    result = RuntimeManagerMessageType.AlarmReconcileV2Request;
                    break;
                case 27:
                    result = RuntimeManagerMessageType.AlarmsV2MasterRequest;
                    break;
                // 28 maps back to AlarmStateNotification, matching the out-of-order case in
                // MessageTypeToInt, so both tables give the same pairing.
                case 28:
                    result = RuntimeManagerMessageType.AlarmStateNotification;
                    break;
                default:
                    // The message shows the raw integer that was rejected, which may not be a
                    // valid enum value.
                    throw new InvalidOperationException(string.Format("Unhandled runtime manager message of type {0}", intType));
            }

            GC.KeepAlive(this);
            return result;
        }
    }
}
