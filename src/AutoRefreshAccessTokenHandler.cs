/*
 * Declares an internal class with no members or behaviour.
 */
namespace Jalnovik.Extensions.Http;

internal class AutoRefreshAccessTokenHandler
{
}
