/*
 * Two lifecycle states; Init is zero and therefore the default value.
 */
namespace VirtualCamera.Models
{
    enum Status
    {
        Init,
        Running,
    }
}
