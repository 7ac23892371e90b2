/*
 * Names the two push platforms a mobile notification can target: IOS and Google.
 */
namespace Foresight.Service.MobileNotify
{
    public enum MessagePlatform
    {
        IOS,
        Google
    }
}
