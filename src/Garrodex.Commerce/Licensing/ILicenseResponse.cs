namespace Garrodex.Commerce.Licensing
{
    public interface ILicenseResponse
    {
    }
}
