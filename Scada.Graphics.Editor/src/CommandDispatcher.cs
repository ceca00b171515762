/*
 * Receives editor command messages from connected sessions and runs each one on the thread whose
 * Dispatcher was captured when this instance was created. Each handler is tagged with the message
 * type it handles. CommandMessageListener registers MessageDispatcher with every session proxy,
 * and that proxy is passed in as the sender. A handler casts the message and hands its work to
 * Invoke. Where a reply exists, the handler sends an Ack carrying the request's TaskId from inside
 * that work, so the reply follows completion.
 */
using System;
using System.Windows.Forms;
using System.Windows.Threading;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Common.Messages;

namespace JaldeMex.Graphics.Editor
{
    internal sealed class CommandDispatcher
    {
        private readonly IEditorManager _editorManager;
        private readonly IActiveProjectManager _activeProjectManager;
        private readonly IGalaxyRepositoryFactory _galaxyRepositoryFactory;
        private readonly ITagCacheProvider _tagCacheProvider;
        /// <summary>
        /// Captured at construction, so every editor, project, tag-cache and repository call below
        /// runs on whichever thread created this instance.
        /// </summary>
        private readonly Dispatcher _wpfDispatcher = Dispatcher.CurrentDispatcher;

        public MessageDispatcher<CommandDispatcher> MessageDispatcher { get; } = new MessageDispatcher<CommandDispatcher>();

        /// <summary>
        /// Services are resolved once here and kept for the instance's lifetime. The tag cache
        /// provider is the only one checked for null before use.
        /// </summary>
        public CommandDispatcher(IServiceProvider serviceProvider)
        {
            _editorManager = serviceProvider.GetService<IEditorManager>();
            _activeProjectManager = serviceProvider.GetService<IActiveProjectManager>();
            _galaxyRepositoryFactory = serviceProvider.GetService<IGalaxyRepositoryFactory>();
            _tagCacheProvider = serviceProvider.GetService<ITagCacheProvider>();
        }

        [MessageHandler(typeof(OpenMessage))]
        private void HandleOpenMessage(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var openMessage = (OpenMessage)message;
            // The reply is built inside the action, so the ack goes out only after OpenEditor
            // returns, and it carries that result.
            Invoke(() =>
            {
                var result = _editorManager.OpenEditor(openMessage.ProjectName, openMessage.GraphicName, false);
                sender.Send(new OpenMessageAck(result, openMessage.TaskId));
            });
        }

        [MessageHandler(typeof(IsEditorOpenMessage))]
        private void HandleIsEditorOpenMessage(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var editorOpenMessage = (IsEditorOpenMessage)message;
            Invoke(() =>
            {
                var result = _editorManager.IsEditorOpen(editorOpenMessage.Project, editorOpenMessage.GraphicName);
                sender.Send(new IsEditorOpenMessageAck(result, editorOpenMessage.TaskId));
            });
        }

        [MessageHandler(typeof(CloseEditorsMessage))]
        private void HandleCloseEditorsMessage(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var closeMessage = (CloseEditorsMessage)message;
            Invoke(() =>
            {
                // FolderName takes precedence over GraphicNames, and the project-only overload is
                // used when both are null. Example: a message with a FolderName and a list of two
                // graphic names closes by folder and ignores the list.
                if (closeMessage.FolderName != null)
                {
                    _editorManager.CloseEditors(closeMessage.ProjectName, closeMessage.FolderName);
                }
                else if (closeMessage.GraphicNames != null)
                {
                    _editorManager.CloseEditors(closeMessage.ProjectName, closeMessage.GraphicNames);
                }
                else
                {
                    _editorManager.CloseEditors(closeMessage.ProjectName);
                }

                sender.Send(new CloseEditorsMessageAck(closeMessage.TaskId));
            });
        }

        [MessageHandler(typeof(GetDirtyEditorsMessage))]
        private void HandleGetDirtyEditorsMessage(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var dirtyEditorsMessage = (GetDirtyEditorsMessage)message;
            Invoke(() =>
            {
                var result = _editorManager.GetDirtyEditors(dirtyEditorsMessage.Projects);
                sender.Send(new GetDirtyEditorsMessageAck(result, dirtyEditorsMessage.TaskId));
            });
        }

        [MessageHandler(typeof(AllowNewEditorsMessage))]
        private void HandleAllowNewEditorsMessage(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            // Unlike the open, close, dirty-query, save and project-removed handlers, this one
            // sends no ack.
            Invoke(() => _editorManager.AllowNewEditors());
        }

        [MessageHandler(typeof(ExitMessage))]
        private void HandleExitMessage(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            // The exit goes through Invoke like other commands, so it runs on the captured thread,
            // and no reply is sent.
            Invoke(Application.Exit);
        }

        [MessageHandler(typeof(SaveAllMessage))]
        private void HandleSaveAllMessage(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var saveAllMessage = (SaveAllMessage)message;
            Invoke(() =>
            {
                var result = _editorManager.SaveAll(saveAllMessage.Projects);
                sender.Send(new SaveAllMessageAck(result, saveAllMessage.TaskId));
            });
        }

        [MessageHandler(typeof(ActiveProjectChangedMessage))]
        private void HandleChangeActiveProjectMessage(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var activeProjectChangedMessage = (ActiveProjectChangedMessage)message;
            Invoke(() => _activeProjectManager.OnActiveProjectChanged(activeProjectChangedMessage.ProjectName));
        }

        [MessageHandler(typeof(DbfImportMessage))]
        private void HandleDbfImportMessage(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var dbfImportMessage = (DbfImportMessage)message;
            Invoke(() =>
            {
                // Without a tag cache provider the import notice is ignored. Start true suspends
                // the cache and a later message with Start false resumes it.
                if (_tagCacheProvider != null)
                {
                    if (dbfImportMessage.Start)
                    {
                        _tagCacheProvider.Suspend();
                    }
                    else
                    {
                        _tagCacheProvider.Resume();
                    }
                }
            });
        }

        [MessageHandler(typeof(ProjectRemovedMessage))]
        private void HandleProjectRemovedMessage(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var projectRemovedMessage = (ProjectRemovedMessage)message;
            Invoke(() =>
            {
                _galaxyRepositoryFactory.RemoveRepository(projectRemovedMessage.ProjectName);
                sender.Send(new ProjectRemovedMessageAck(projectRemovedMessage.TaskId));
            });
        }

        /// <summary>
        /// On the captured thread the action runs inline and finishes before the handler returns.
        /// From another thread, InvokeAsync only queues it, so the handler returns at once and any
        /// ack is sent later. An exception from the action then surfaces on the dispatcher thread,
        /// not to the sender.
        /// </summary>
        private void Invoke(Action action)
        {
            if (_wpfDispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                _wpfDispatcher.InvokeAsync(action);
            }
        }
    }
}
