/*
 * Result codes that the token methods return instead of throwing; each value has a text in
 * TokenErrorCodeToString.
 */
namespace JaldeMex.DBServerComManaged
{
  public enum TokenErrorCode
  {
    Success             = 0,
    IXRORIONotAvailable     = 1,
    Timeout             = 2,
    ErrorFetchingSecret = 3,
    ErrorFetchingToken  = 4,
    ErrorFetchingKeys   = 5,
    AccessDenied        = 6,
    InvalidToken        = 7,
    TokenRejected       = 8,
    /// <summary>
    /// Returned when an exception escapes the inner fetch or validation code.
    /// </summary>
    UnknownError        = 9
  }
}
