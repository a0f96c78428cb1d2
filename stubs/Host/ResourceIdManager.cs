// Stand-in for Xamarin.Android's Android.Runtime.ResourceIdManager, which the generated resource
// designer of 002_AppWmsDroid calls. On a phone it fixes the resource ids of referenced libraries;
// here there are none to fix.
namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}
