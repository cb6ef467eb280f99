/*
 * Categories a poll can belong to; Community is the zero value.
 */
namespace Eltedor.Polling
{
    public enum PollCategory
    {
        Community,
        Events,
        Research,
    }
}
