/*
 * Builds the editor's services from real editor and active-project managers, a fake editor factory
 * and a tag cache probe. It opens a command listener on a unique named pipe and then acts as a
 * client over that pipe. Requests such as open, is-open and get-dirty-editors each wait for their
 * ack. DbfImport and ActiveProjectChanged are only sent, and their effects are checked afterwards
 * on the probe and the services.
 */
using System;
using System.Threading;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Common.Messages;
using JaldeMex.Graphics.Editor;
using JaldeMex.Common.IniFile;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;
using Xunit;

namespace GraphicsEditor.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// Every wait is capped, so a stuck pipe fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

        private sealed class TagCacheProviderProbe : ITagCacheProvider
        {
            /// <summary>
            /// Records each Suspend and Resume call in order, so one string comparison checks both
            /// the count and the sequence.
            /// </summary>
            public string Calls = string.Empty;

            public ITagCache GetCache() => null;

            public void Suspend() => this.Calls += "Suspend;";

            public void Resume() => this.Calls += "Resume;";
        }

        [Fact]
        public void CommandServer_AnswersTheIdesCommandsOverTheNamedPipe()
        {
            using (var projects = new TestProjects(new string[0][], new string[0]))
            using (var taskManager = new TaskManager())
            {
                projects.AddGraphic("Main", "", "Overview");
                var services = new ServiceProvider();
                var tagCache = new TagCacheProviderProbe();
                services.Add<ITorlerenIniFile>(projects.IniFile);
                services.Add<IGalaxyRepositoryFactory>(new GalaxyRepositoryFactory(projects.System, new GalaxyConfigFactory()));
                services.Add<IEditorFactory>(new FakeEditorFactory());
                services.Add<IEditorManager>(new EditorManager(services));
                services.Add<IActiveProjectManager>(new ActiveProjectManager(services));
                services.Add<ITagCacheProvider>(tagCache);

                // As Program does: a session listener on the editor's pipe; commands run on the listener's queue thread.
                var pipe = "Scada.Graphics.Editor.Test" + Guid.NewGuid().ToString("N");
                var queue = taskManager.CreateQueue("CommandListenerQueue");
                var sessionListener = new SessionHostListener("Scada.Graphics.Editor", taskManager.CreateQueue("SessionHostListener"), taskManager, new MessageVersion(1, 0, 0), null);
                sessionListener.AddTransportListener(new NamedPipeListener(taskManager.CreateQueue("NamedPipeListener"), pipe, "GraphicsEditor", false, null, null));
                CommandDispatcher dispatcher = null;
                // The dispatcher is built on the listener's queue, and `EnqueueAndWait` blocks
                // until it is set, so the listener below never receives null.
                new Task(queue, t => dispatcher = new CommandDispatcher(services)).EnqueueAndWait();
                ICommandListener listener = new CommandMessageListener(sessionListener, queue, dispatcher);
                listener.Start().EnqueueAndWait();

                var clientQueue = taskManager.CreateQueue("client");
                var host = new SessionHost("ValraRio", clientQueue, new MessageVersion(1, 0, 0), null);
                host.AddTransport(new NamedPipeTransport(clientQueue, pipe, "GraphicsEditor", null, null), false);
                var client = new SessionProxy(host, clientQueue);
                // Messages are sent only after `Connected` fires, because sending earlier could be
                // lost before the session exists.
                var connected = new ManualResetEventSlim();
                client.Connected += s => connected.Set();
                client.Attach();
                host.Start().Enqueue();
                Assert.True(connected.Wait(Wait));

                IMessage reply = null;
                var answered = new AutoResetEvent(false);
                // One handler serves all three ack types. It stores the reply and signals an
                // `AutoResetEvent`, which resets after each wait, so each request waits for its
                // own ack.
                foreach (var type in new[] { typeof(OpenMessageAck), typeof(IsEditorOpenMessageAck), typeof(GetDirtyEditorsMessageAck) })
                {
                    client.RegisterReceivedMessageHandler(type, (s, m, t) => { reply = m; answered.Set(); });
                }

                // Sends one request and blocks until an ack arrives, then returns it. Requests
                // must be made one after another, since they share `reply`.
                IMessage Request(IMessage message)
                {
                    client.SendAsyncRequest(message, new Task(clientQueue, t => { }), t => { });
                    Assert.True(answered.WaitOne(Wait));
                    return reply;
                }

                Assert.Equal(OpenEditorResult.Success, ((OpenMessageAck)Request(new OpenMessage("Main", "Overview", client.NextMessageId()))).Result);
                Assert.True(((IsEditorOpenMessageAck)Request(new IsEditorOpenMessage("Main", "Overview", client.NextMessageId()))).IsOpen);
                // Import true and then false is expected to suspend and then resume the tag cache.
                // These sends expect no ack.
                client.Send(new DbfImportMessage(true));
                client.Send(new DbfImportMessage(false));
                client.Send(new ActiveProjectChangedMessage("Shared"));
                // This request comes after the one-way messages, so its ack should arrive only
                // once they have been handled in order on the listener's queue, before the checks
                // below.
                Assert.Empty(((GetDirtyEditorsMessageAck)Request(new GetDirtyEditorsMessage(new string[0], client.NextMessageId()))).DirtyEditors);

                Assert.Equal("Suspend;Resume;", tagCache.Calls);
                Assert.Equal("Shared", services.GetService<IActiveProjectManager>().ActiveProject);
                // After the switch to `Shared`, the editor opened earlier no longer reports as
                // open.
                Assert.False(services.GetService<IEditorManager>().IsEditorOpen("Main", "Overview"));
                // The client is cleaned up before the listener stops, and the test waits for the
                // stop to finish before disposing the task manager.
                client.Cleanup();
                listener.Stop().EnqueueAndWait();
            }
        }
    }
}
