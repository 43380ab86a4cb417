/*
 * Four byte-sized claim actions, Ask through Leave, numbered 0 to 3 by position.
 */
namespace Quavolio.Net;

public enum ClaimAction : byte
{
    Ask,
    Authorise,
    Clear,
    Leave
}
