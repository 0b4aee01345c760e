// Stand-in for the host's ObjectBuilder library: the build-notification interface the container calls.

namespace Microsoft.Practices.ObjectBuilder
{
    public interface IBuilderAware
    {
        void OnBuiltUp(string id);

        void OnTearingDown();
    }
}
