// Stand-in for another plug-in's game mode (SkyfallDomination.Plugin), which Attrition finds by name and stands aside for while it holds flags.
using System.Collections.Generic;

namespace SkyfallDomination
{
    public class Plugin
    {
        public static Plugin instance;
        public List<string> flags = new List<string>();
    }
}
