// Stand-in for BepInEx, which cannot be had here: the plug-in's attribute and base class. The host that creates
// the plug-in is the example.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Drops its arguments, which BepInEx keeps as GUID, Name and Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
    }
}
