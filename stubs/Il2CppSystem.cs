/*
 * Plain stand-in for the Il2Cpp system delegate the game's pools expose: an Action<T> built from a
 * managed System.Action<T>, combined and removed with + and -, and invoked like a delegate.
 */
namespace Il2CppSystem
{
    public sealed class Action<T>
    {
        private readonly System.Action<T> _inner;
        private Action(System.Action<T> inner) { _inner = inner; }
        public static implicit operator Action<T>(System.Action<T> action) => action == null ? null : new Action<T>(action);
        public static Action<T> operator +(Action<T> a, Action<T> b)
        {
            var combined = (System.Action<T>)System.Delegate.Combine(a?._inner, b?._inner);
            return combined == null ? null : new Action<T>(combined);
        }
        public static Action<T> operator -(Action<T> a, Action<T> b)
        {
            var rest = (System.Action<T>)System.Delegate.Remove(a?._inner, b?._inner);
            return rest == null ? null : new Action<T>(rest);
        }
        public void Invoke(T value) => _inner?.Invoke(value);
    }
}
