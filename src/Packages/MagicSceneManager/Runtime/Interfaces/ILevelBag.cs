/*
 * Declares a query returning scene references, with an optional issues list defaulting to null.
 */
using System.Collections.Generic;

namespace Magic.SceneManagement
{
    public interface ILevelBag
    {
        public ICollection<SceneReference> GetScenesReferences(List<object> issues = null);

    }
}
