namespace AutoRegistryUpdate
{
    /// <summary>
    /// One registry value: the key path relative to its hive, the value name, the type name
    /// (REG_SZ, REG_EXPAND_SZ or REG_DWORD) and the value as text.
    /// </summary>
    class RegistryItem
    {
        public string Key { get; }
        public string Name { get; }
        public string Type { get; }
        public string Value { get; }

        public RegistryItem(string key, string name, string type, string value, string description)
        {
            Key = key;
            Name = name;
            Type = type;
            Value = value;
        }
    }
}
