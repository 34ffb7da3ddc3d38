/*
 * Lists the two object-reuse choices; SaveAndUseExisting is the enum's default value.
 */
namespace LorriNo.Core.IoC
{
    public enum ReusePolicy
    {
        SaveAndUseExisting, AlwaysCreateNew
    }
}
