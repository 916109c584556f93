/*
 * Three-valued flag as int; NotSet, two, marks no value.
 */
namespace PriviTro
{
    internal enum TriState : int
    {
        False = 0,
        True = 1,
        NotSet = 2
    }
}
