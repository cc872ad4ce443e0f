using System.Collections.Generic;

namespace Integrate.SharedFunctions
{
    public interface IResourceController
    {
        bool Attempt(string type, int limit);
        void Release(string type);
    }

    /// <summary>
    /// Counts the requests of each type that are running. Attempt refuses once limit of that type
    /// are running; each accepted attempt must be released once.
    /// </summary>
    public class ResourceController : IResourceController
    {
        private readonly Dictionary<string, int> _running = new Dictionary<string, int>();

        public bool Attempt(string type, int limit)
        {
            lock (_running)
            {
                _running.TryGetValue(type ?? "", out var running);
                if (running >= limit)
                {
                    return false;
                }

                _running[type ?? ""] = running + 1;
                return true;
            }
        }

        public void Release(string type)
        {
            lock (_running)
            {
                if (_running.TryGetValue(type ?? "", out var running) && running > 0)
                {
                    _running[type ?? ""] = running - 1;
                }
            }
        }
    }
}
