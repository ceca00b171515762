// Namespaces that the files of this part import but whose types are not used here.
namespace JaldeMex.Alarm.Common.IO
{
}

namespace JaldeMex.Alarm.Client.Connection.Manager
{
}

namespace JaldeMex.Alarm.Client.ConnectionManager.Interfaces
{
}

namespace JaldeMex.Alarm.Client.Data
{
}

namespace JaldeMex.Alarm.Client.Model.Command
{
}

namespace JaldeMex.Alarm.Client.Model.Services.Messages
{
}

namespace MELTALIX.AlarmControlInterface
{
}

namespace Torleren.PelnoVik.Alarm.Client.Interfaces.Old
{
}

namespace Torleren.PelnoVik.Language
{
}

namespace Torleren.TorlerenPlatform.Messages.Messages
{
}

namespace Torleren.Platform.Data.Utility
{
}

namespace Torleren.Platform.Transport.Interfaces
{
}
