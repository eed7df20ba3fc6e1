namespace Garrodex.Commerce.Backend.Licensing
{
    public interface ILicenseRequest
    {
    }
}
