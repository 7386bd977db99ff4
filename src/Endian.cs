/*
 * Names the two byte orders, little-endian and big-endian, as an enum.
 */
namespace WelbeVel
{
    internal enum Endian {Little, Big}
}
