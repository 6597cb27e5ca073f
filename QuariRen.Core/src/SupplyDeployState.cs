/*
 * The supply truck deploy cycle; SupplyNode issues moves only to Mobile trucks.
 */
namespace QuariRen.Core;

public enum SupplyDeployState : byte
{
    Mobile = 0,
    Deploying = 1,
    Deployed = 2,
    Undeploying = 3,
}
