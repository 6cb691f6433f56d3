/*
 * Immutable License subclass that keeps the key, seat quantity and product name given to its
 * constructor and exposes them read-only; Dispose does nothing, since it holds no resources.
 */
using System.ComponentModel;

internal class CustomLicense : System.ComponentModel.License
{
    private readonly string _licenseKey;
    private readonly int _quantity;
    private readonly string _productName;

    public CustomLicense(string licenseKey, int quantity, string productName)
    {
        _licenseKey = licenseKey;
        _quantity = quantity;
        _productName = productName;
    }

    public override string LicenseKey => _licenseKey;

    public string ProductName => _productName;
    public int Quantity => _quantity;

    public override void Dispose()
    {
    }
}
