// Stand-in for Unity's native containers and jobs (Unity.Collections: NativeArray, NativeReference,
// Allocator; Unity.Jobs: JobHandle, IJobParallelFor and its Schedule). Containers are structs over a
// shared managed buffer, as Unity's share native memory; a scheduled job runs Execute for every index
// at once, so its handle is always complete.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class ReadOnlyAttribute : Attribute { }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        T[] _buffer;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { _buffer = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { _buffer = (T[])array.Clone(); }

        public bool IsCreated => _buffer != null;
        public int Length => Buffer.Length;
        public T this[int index]
        {
            get => Buffer[index];
            set => Buffer[index] = value;
        }
        T[] Buffer => _buffer ?? throw new ObjectDisposedException("The NativeArray has been deallocated.");

        public void Dispose() { _ = Buffer; _buffer = null; }
        public T[] ToArray() => (T[])Buffer.Clone();
        public void CopyFrom(T[] array) { if (array.Length != Length) throw new ArgumentException("source and destination length must be the same"); Array.Copy(array, Buffer, Length); }
        public void CopyFrom(NativeArray<T> array) => CopyFrom(array.Buffer);
        public void CopyTo(T[] array) { if (array.Length != Length) throw new ArgumentException("source and destination length must be the same"); Array.Copy(Buffer, array, Length); }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Buffer).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public bool Equals(NativeArray<T> other) => _buffer == other._buffer;
        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);
        public override int GetHashCode() => _buffer?.GetHashCode() ?? 0;
        public static bool operator ==(NativeArray<T> left, NativeArray<T> right) => left.Equals(right);
        public static bool operator !=(NativeArray<T> left, NativeArray<T> right) => !left.Equals(right);
    }

    public struct NativeReference<T> : IDisposable, IEquatable<NativeReference<T>> where T : unmanaged
    {
        sealed class Box { public T Value; }
        Box _box;

        public NativeReference(Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { _box = new Box(); }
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
        public bool IsCompleted => true;
        public void Complete() { }
        public static void ScheduleBatchedJobs() { }
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
            return default;
        }

        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
        }
    }
}
