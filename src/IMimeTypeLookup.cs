namespace Evvovik.Web
{
    /// <summary>
    /// MIME type lookup that the library's caller hands in; the discoverers only pass it on.
    /// </summary>
    public interface IMimeTypeLookup
    {
    }
}
