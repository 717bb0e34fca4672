using System.ComponentModel;
using WebInstaller.Helpers.Extensions;

namespace WebInstaller.Theming
{
    /// <summary>
    /// The product brands the installer can be themed as. The description is the product's short
    /// name and the number its generation.
    /// </summary>
    public enum Theme
    {
        [Description("ZentaVik"), Company("ZentaVik Ltd.")]
        ZentaVik = 8,

        [Description("Brirenix"), Company("Brirenix Ltd.")]
        Brirenix = 1
    }
}
