using Xunit;

namespace zalleria.Tests.Support
{
    /// <summary>
    /// Tests that change the registry or other process-wide state run one at a time.
    /// </summary>
    [CollectionDefinition("registry", DisableParallelization = true)]
    public class RegistryCollection
    {
    }
}
