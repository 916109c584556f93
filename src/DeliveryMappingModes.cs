/*
 * Delivery mapping choices; None is zero, the default value.
 */
namespace PriviTro
{
    internal enum DeliveryMappingModes
    {
        None = 0,
        PickupToLastAgent = 1,
        PickupToLastEmployee = 2
    }
}
