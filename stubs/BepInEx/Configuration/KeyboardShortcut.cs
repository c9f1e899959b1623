// Stand-in for BepInEx: a key setting.
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode _mainKey;

        public KeyboardShortcut(KeyCode mainKey)
        {
            _mainKey = mainKey;
        }

        // True in the frame the key goes down.
        public bool IsDown()
        {
            return Input.GetKeyDown(_mainKey);
        }

        // The key's name, e.g. "K"; this is also how the config file stores it.
        public override string ToString()
        {
            return _mainKey.ToString();
        }
    }
}
