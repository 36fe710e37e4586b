/*
 * Deployment environment of an asset: production, staging or development.
 */
namespace TalvaTor.Studio.Modules.Assets.Models;

public enum AssetEnvironment { Prod, Staging, Dev }
