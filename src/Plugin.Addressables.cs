using System.Linq;

namespace TetoCommandoSkin
{
    public partial class Plugin
    {
        // Addressables lives in the game's assemblies, so it is reached by reflection like every other
        // game type. A reflection failure reaches the caller as TargetInvocationException, which
        // TryLoad unwraps.
        static T LoadAddressable<T>(string key) where T : UnityEngine.Object
        {
            var load = FindType("UnityEngine.AddressableAssets.Addressables").GetMethods()
                .First(m => m.Name == "LoadAssetAsync" && m.IsGenericMethodDefinition
                            && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(object) }))
                .MakeGenericMethod(typeof(T));
            var handle = load.Invoke(null, new object[] { key });
            return (T)handle.GetType().GetMethod("WaitForCompletion").Invoke(handle, null);
        }
    }
}
