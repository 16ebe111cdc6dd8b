/*
 * Contract for saving and loading settings through a dictionary of objects keyed by string.
 */
using System.Collections.Generic;

namespace Salad
{
    public interface IAppSettings
    {
        void SaveSettings(Dictionary<string, object> dict);
        void LoadSettings(Dictionary<string, object> dict);
    }
}
