// Stand-in for the maker's shared framework: completed tasks.
using System.Threading.Tasks;

namespace Garvovex.Sense.ExtendedFramework.Tasks
{
    public static class TaskBuilder
    {
        public static Task FinishedTask() => Task.FromResult(0);

        public static Task<T> FinishedTask<T>(T result) => Task.FromResult(result);
    }
}
