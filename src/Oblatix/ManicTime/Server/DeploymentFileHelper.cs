using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server;

public static class DeploymentFileHelper
{
    /// <summary>
    /// With throwIfNull, missing content throws NotFoundException, which the web server answers with
    /// 404; without it, the caller goes on with the null.
    /// </summary>
    public static void AssertNotNull(object content, bool throwIfNull)
    {
        if (content == null && throwIfNull)
            throw new NotFoundException("Deployment content is not set.");
    }
}
