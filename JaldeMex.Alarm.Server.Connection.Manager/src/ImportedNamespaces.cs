// Namespaces that the files of this part import but whose types are not used here.
namespace JaldeMex.AlmCommon.Dto
{
}

namespace JaldeMex.Alarm.Common
{
}

namespace JaldeMex.Alarm.Server.Connection.Manager.Model
{
}

namespace JaldeMex.Alarm.Server.Connection.Manager.Translation
{
}
