/*
 * A single parameterless callback that a type implements for disposing.
 */
namespace QUANOVAN.SqlTags
{
    public interface IOnDisposing
    {
        void OnDisposing();
    }
}
