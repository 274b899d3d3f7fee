// Stand-in for the CommonUtils library's OsSystem.MutexWrapper part: factory for mutex wrappers.
namespace CommonUtils.OsSystem.MutexWrapper
{
    public interface IMutexWrapperProvider
    {
        IMutexWrapper GetMutexWrapper(bool initiallyOwned, string name);
    }

    public class MutexWrapperProvider : IMutexWrapperProvider
    {
        public IMutexWrapper GetMutexWrapper(bool initiallyOwned, string name)
        {
            return new MutexWrapper(initiallyOwned, name);
        }
    }
}
