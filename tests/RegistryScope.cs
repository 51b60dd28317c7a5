using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

// The tests share the registry and ConnectLogic.Instance, so none of them run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Sets registry values for one test and puts back what was there before when disposed: keys
    /// that did not exist are deleted, values are restored or removed.
    /// </summary>
    internal sealed class RegistryScope : IDisposable
    {
        private readonly List<Action> m_undo = new List<Action>();

        /// <summary>
        /// A null value removes the value for the test.
        /// </summary>
        public RegistryScope Set(RegistryKey hive, string path, string name, object value)
        {
            Track(hive, path);
            using (RegistryKey key = hive.CreateSubKey(path))
            {
                object old = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                RegistryValueKind kind = old == null ? RegistryValueKind.Unknown : key.GetValueKind(name);
                m_undo.Add(() =>
                {
                    using (RegistryKey restored = hive.OpenSubKey(path, true))
                    {
                        if (restored != null && old != null)
                        {
                            restored.SetValue(name, old, kind);
                        }
                        else
                        {
                            restored?.DeleteValue(name, false);
                        }
                    }
                });
                if (value == null)
                {
                    key.DeleteValue(name, false);
                }
                else
                {
                    key.SetValue(name, value);
                }
            }
            return this;
        }

        /// <summary>
        /// The first key of the path that does not exist yet is deleted, with all below it, when
        /// the scope ends.
        /// </summary>
        public RegistryScope Track(RegistryKey hive, string path)
        {
            string[] parts = path.Split('\\');
            for (int count = 1; count <= parts.Length; count++)
            {
                string sub = string.Join("\\", parts, 0, count);
                using (RegistryKey key = hive.OpenSubKey(sub))
                {
                    if (key == null)
                    {
                        m_undo.Insert(0, () => hive.DeleteSubKeyTree(sub, false));
                        break;
                    }
                }
            }
            return this;
        }

        public void Dispose()
        {
            for (int i = m_undo.Count - 1; i >= 0; i--)
            {
                m_undo[i]();
            }
        }
    }
}
