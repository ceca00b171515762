using System.Collections;
using AlarmModel;
using JaldeMex.Alarm.Server.Connection.Manager;
using JaldeMex.AlmCommon;
using Torleren.Platform.Tasks;
using Xunit;

namespace Alarm.Tests
{
    public class SessionTests
    {
        [Fact]
        public void UsersShareOneSessionUntilTheLastLogsOut()
        {
            var tagCaches = new AlarmTagCacheFactory(TaskManager.Default.CreateQueue("TagCaches"));
            var factory = new UserConnectionSessionFactory(BlockingTaskManager.Default, TaskManager.Default, tagCaches, null, null, null,
                                                           AlarmDatabase.Cluster, AlarmDatabase.Server, null, null, null, null, 1000);
            var manager = new ConnectionManager(TaskManager.Default.CreateQueue("SessionTests"), factory, null, 0);
            manager.Initialize(null).EnqueueAndWait();
            var user = AlarmDatabase.User("Operator");
            var credential = new DBCredential("Operator", "secret");

            var first = manager.LoginUser(credential, user, new BitArray(256), 1, false, null);
            first.EnqueueAndWait();
            var second = manager.LoginUser(credential, AlarmDatabase.User("Operator"), new BitArray(256), 1, false, null);
            second.EnqueueAndWait();
            var other = manager.LoginUser(credential, AlarmDatabase.User("Engineer"), new BitArray(256), 1, false, null);
            other.EnqueueAndWait();

            Assert.Same(first.Prop1, second.Prop1);
            Assert.NotSame(first.Prop1, other.Prop1);

            var logout = manager.LogoutUser(user, 1, false, null);
            logout.EnqueueAndWait();
            Assert.Same(first.Prop1, logout.Prop1);
            logout = manager.LogoutUser(user, 1, false, null);
            logout.EnqueueAndWait();
            Assert.Null(logout.Prop1);
            var find = manager.FindUserSession(user);
            find.EnqueueAndWait();
            Assert.Null(find.Prop1);
        }
    }
}
