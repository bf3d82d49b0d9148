// Stand-in for Unity's native containers and jobs (Unity.Collections: NativeArray, NativeReference,
// Allocator; Unity.Jobs: JobHandle, IJobParallelFor and its Schedule). Containers are structs over a
// shared managed buffer, as Unity's share native memory; a scheduled job runs Execute for every index
// at once, so its handle is always complete.
using System;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    public struct NativeArray<T> : IDisposable, IEquatable<NativeArray<T>> where T : struct
    {
        T[] _buffer;

        /// <summary>
        /// Allocator and options are ignored and memory is always zeroed, unlike Unity with
        /// UninitializedMemory.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { _buffer = new T[length]; }

        public bool IsCreated => _buffer != null;
        public int Length => Buffer.Length;
        public T this[int index]
        {
            get => Buffer[index];
            set => Buffer[index] = value;
        }
        T[] Buffer => _buffer ?? throw new ObjectDisposedException("The NativeArray has been deallocated.");

        /// <summary>
        /// Other copies stay usable after Dispose, unlike Unity with safety checks on.
        /// </summary>
        public void Dispose() { _ = Buffer; _buffer = null; }
        public T[] ToArray() => (T[])Buffer.Clone();

        public bool Equals(NativeArray<T> other) => _buffer == other._buffer;
        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);
        public override int GetHashCode() => _buffer?.GetHashCode() ?? 0;
    }

    public struct NativeReference<T> : IDisposable, IEquatable<NativeReference<T>> where T : unmanaged
    {
        sealed class Box { public T Value; }
        Box _box;

        public NativeReference(T value, Allocator allocator) { _box = new Box { Value = value }; }

        public bool IsCreated => _box != null;
        public T Value
        {
            get => Box_.Value;
            set => Box_.Value = value;
        }
        Box Box_ => _box ?? throw new ObjectDisposedException("The NativeReference has been deallocated.");
        public void Dispose() { _ = Box_; _box = null; }

        public bool Equals(NativeReference<T> other) => _box == other._box;
        public override bool Equals(object obj) => obj is NativeReference<T> other && Equals(other);
        public override int GetHashCode() => _box?.GetHashCode() ?? 0;
    }
}

namespace Unity.Jobs
{
    public struct JobHandle
    {
        public void Complete() { }
        public static void ScheduleBatchedJobs() { }
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public static class IJobParallelForExtensions
    {
        /// <summary>
        /// Runs every Execute at once on the calling thread, ignoring batch count and dependsOn;
        /// Unity queues the job for worker threads.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
            return default;
        }
    }
}
