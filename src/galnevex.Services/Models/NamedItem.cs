namespace galnevex.Services.Models
{
    /// <summary>A value with the name to show for it (pick lists).</summary>
    public partial class NamedItem<T>
    {
        public NamedItem()
        {
        }

        public NamedItem(T value, string name)
        {
            Value = value;
            Name = name;
        }

        public T Value { get; set; }
        public string Name { get; set; }
    }
}
