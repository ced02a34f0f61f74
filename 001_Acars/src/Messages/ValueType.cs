/*
 * Tags a value's kind; backed by sbyte, UNKNOWN is 100, apart from 0 to 7.
 */
namespace Acars.Messages;
public enum ValueType : sbyte
{
    NONE,
    STRING,
    DOUBLE,
    FLOAT,
    FLOAT_ARRAY,
    INT,
    INT_ARRAY,
    BYTE_ARRAY,
    UNKNOWN = 100
}
