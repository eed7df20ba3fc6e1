namespace Garrodex.Commerce.Licensing
{
    public interface ILicenseRequest
    {
    }
}
