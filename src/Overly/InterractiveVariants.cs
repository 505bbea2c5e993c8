namespace Overly
{
    /// <summary>
    /// The interactive piece that a content opens; the content JSON's "interractType" is its number.
    /// </summary>
    public enum InterractiveVariants
    {
        none,
        phoneCall,
        fishGame
    }
}
