/*
 * A package view model that adds nothing to its base.
 */
using GalaSoft.MvvmLight;
namespace JaldeMex.ValraRio.Controls
{
    public class DeployPackageViewModel : BasePackageViewModel
    {
    }
}
