using System.Net;

namespace JaldeMex.ValraRio.Controls.Deployment
{
  internal static class HttpRequestResultExtensions
  {
    public static DeploymentServiceManager.ConnectionState GetConnectionState(this HttpRequestHelper.HttpRequestResult request)
    {
      // A successful request maps to Connected whatever its status code; only failures reach the
      // switch.
      if (request.Success)
        return DeploymentServiceManager.ConnectionState.Connected;

      // Any status not listed, including a failure with no response code, falls through to
      // Exception.
      switch (request.ResponseCode)
      {
        // 400 -> Bad request
        case HttpStatusCode.BadRequest:
        case HttpStatusCode.NotFound:
        case HttpStatusCode.Gone:
        case HttpStatusCode.BadGateway:
        case HttpStatusCode.GatewayTimeout:
          return DeploymentServiceManager.ConnectionState.Unreachable;

        // Server internal errors supersede reachability ones
        case HttpStatusCode.InternalServerError:
          return DeploymentServiceManager.ConnectionState.InternalError;

        // 401 -> The user can enter new credentials but the user does not bother to do it and retrys anyway, so there is no point to ask for them.
        case HttpStatusCode.Unauthorized:
          return DeploymentServiceManager.ConnectionState.ConnectedButTokenExpired;

        // 403 -> The user should be redirected to the homepage view because his credentials are not enough to perform this action.
        case HttpStatusCode.Forbidden:
          return DeploymentServiceManager.ConnectionState.ConnectedButNoPermission;

        // 409 and 412 both mean the server refused the request's preconditions, so they share one
        // state.
        case HttpStatusCode.Conflict:
        case HttpStatusCode.PreconditionFailed:
          return DeploymentServiceManager.ConnectionState.ConditionError;

        default:
          return DeploymentServiceManager.ConnectionState.Exception;
      }
    }
  }
}
