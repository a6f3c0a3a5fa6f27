/*
 * Classifies a pair of nullable references by nullness alone: both null gives EQUAL, exactly one
 * null gives NOT_EQUAL, and two non-null references give NEITHER_NULL, leaving their contents for
 * the caller to compare.
 */
namespace vellefen;
using System;

class NullObjectCompare
{
    public enum NULL_OBJECT_COMPARE
    {
        NEITHER_NULL = 0,
        EQUAL = 1,
        NOT_EQUAL = 2,
    }  
    
    public static NULL_OBJECT_COMPARE AreNullObjectsEqual(Object? current, Object? other)
    {
        if (current == null)
        {
            if (other == null)
                return NULL_OBJECT_COMPARE.EQUAL;
            else
                return NULL_OBJECT_COMPARE.NOT_EQUAL;
        }
        else if (other == null)
            return NULL_OBJECT_COMPARE.NOT_EQUAL;
        else
            return NULL_OBJECT_COMPARE.NEITHER_NULL;
    }             
}
