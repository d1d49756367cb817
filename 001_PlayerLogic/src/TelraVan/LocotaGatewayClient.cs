/*
 * Declares the LocotaGatewayClient class, which has no members.
 */
namespace TelraVan;

public class LocotaGatewayClient
{
}
