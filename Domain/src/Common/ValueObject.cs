/*
 * Base for value objects that compare by content: a subclass lists its equality components in
 * order, and Equals, GetHashCode and the operator helpers all compare those sequences.
 */
namespace Domain.Common;

public abstract class ValueObject
{
    protected abstract IEnumerable<object?> GetEqualityComponents();

    protected static bool EqualOperator(ValueObject? left, ValueObject? right)
    {
        // ValueObject defines no == operator, so these are reference null checks: exactly one null
        // gives false, and two nulls give true.
        if (left == null ^ right == null)
        {
            return false;
        }

        return left == null || left.Equals(right);
    }
    
    protected static bool NotEqualOperator(ValueObject? left, ValueObject? right)
    {
        return !EqualOperator(left, right);
    }

    public override bool Equals(object? obj)
    {
        // The runtime types must match exactly, so two different subclasses are never equal even
        // when their components match.
        if (obj == null || obj.GetType() != GetType())
        {
            return false;
        }

        var other = (ValueObject)obj;

        return GetEqualityComponents().SequenceEqual(other.GetEqualityComponents());
    }

    public override int GetHashCode()
    {
        // Components are added in the same order Equals compares them, so objects that are equal
        // get equal hashes.
        var hash = new HashCode();
        foreach (var component in GetEqualityComponents())
        {
            hash.Add(component);
        }

        return hash.ToHashCode();
    }
}
