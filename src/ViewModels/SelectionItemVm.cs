/*
 * Pairs an item with a display title. Equality and hashing use only Data, so two entries with the
 * same data but different titles compare equal.
 */
namespace BulletTime.ViewModels
{
    public class SelectionItemVm<TItem>
    {
        public TItem Data { get; }
        public string Title { get; }

        public SelectionItemVm(TItem data, string title)
        {
            Data = data;
            Title = title;
        }

        protected bool Equals(SelectionItemVm<TItem> other)
        {
            return Equals(Data, other.Data);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact type match is required, so an instance of a derived class never equals a
            // base-class instance.
            if (obj.GetType() != GetType()) return false;
            return Equals((SelectionItemVm<TItem>)obj);
        }

        public override int GetHashCode()
        {
            // A null Data hashes to 0, in line with Equals treating two null Data values as equal.
            return Data?.GetHashCode() ?? 0;
        }
    }
}
