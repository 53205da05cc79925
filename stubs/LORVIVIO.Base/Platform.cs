// Stand-in for the outside tools framework's platform names: only the members the program uses.
namespace LORVIVIO.Platform
{
    /// <summary>
    /// The target platforms a branch can build for.
    /// </summary>
    public enum Platform
    {
        Ps3,
        X360
    }

    /// <summary>
    /// The hardware generation an export is made for.
    /// </summary>
    public enum Hardware
    {
        LastGen,
        NextGen
    }
} // LORVIVIO.Platform {Namespace}
