using System.Collections.Generic;

namespace xScan
{
    /// <summary>
    /// Values kept for the running session. Instance stays null until something creates one, so
    /// callers fall back to the saved settings.
    /// </summary>
    class Persistance
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public static Persistance Instance { get; private set; }

        public object Get(string key)
        {
            object value;
            return _values.TryGetValue(key, out value) ? value : null;
        }
    }
}
