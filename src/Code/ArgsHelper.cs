/*
 * Reports whether a flag appears among the given arguments, ignoring letter case.
 */
using System.Collections.Generic;

namespace StatusDisplay.Code
{
    static public class ArgsHelper
    {
        public static bool GetArgsValue(IEnumerable<string> args, string key) {
            if (args != null) {
                foreach (var entry in args) {
                    // Both sides are lowercased, so "Debug" matches "debug".
                    if (entry.ToLower() == key.ToLower()) {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
