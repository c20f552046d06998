/*
 * Lists external USB device kinds, numbered 0 to 5 in declaration order.
 */
namespace Agilent.Physics
{
    public enum USBDeviceType
    {
        ExternalMixer,
        ExternalSwitchBox,
        ExternalUsbPreamp,
        ExternalNoiseSource,
        ExternalOScope,
        ExternalmmwHead
    }

}
