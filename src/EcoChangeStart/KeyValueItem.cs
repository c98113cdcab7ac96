namespace EcoChangeStart
{
    /// <summary>
    /// An item of a combo box that binds SelectedValuePath="Key" and DisplayMemberPath="Value".
    /// </summary>
    public class KeyValueItem<TKey, TValue>
    {
        public TKey Key { get; set; }

        public TValue Value { get; set; }

        public KeyValueItem(TKey key, TValue value)
        {
            this.Key = key;
            this.Value = value;
        }
    }
}
