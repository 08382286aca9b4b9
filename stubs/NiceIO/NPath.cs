/*
 * Stand-in for the NiceIO library's NPath, which no package registry serves: an absolute file
 * system path with only the members this tool chain calls, each doing the real file work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public class NPath : IEquatable<NPath>
    {
        private readonly string _path;

        public NPath(string path)
        {
            // Relative input is resolved against the current directory here, so every NPath is
            // absolute, whereas NiceIO's NPath keeps a relative path relative.
            _path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }

        public static NPath SystemTemp
        {
            get { return new NPath(Path.GetTempPath()); }
        }

        public string FileName
        {
            get { return Path.GetFileName(_path); }
        }

        public NPath Parent
        {
            get { return new NPath(Path.GetDirectoryName(_path)); }
        }

        public NPath Combine(params string[] parts)
        {
            return new NPath(Path.Combine(new[] { _path }.Concat(parts).ToArray()));
        }

        public NPath ChangeExtension(string extension)
        {
            return new NPath(Path.ChangeExtension(_path, extension));
        }

        /// <summary>
        /// Extensions are compared without their dot and ignoring case, so "c" and ".C" both match
        /// a.c.
        /// </summary>
        public bool HasExtension(params string[] extensions)
        {
            var own = Path.GetExtension(_path).TrimStart('.');
            return extensions.Any(e => string.Equals(own, e.TrimStart('.'), StringComparison.OrdinalIgnoreCase));
        }

        public bool IsChildOf(NPath directory)
        {
            return _path.StartsWith(directory._path + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        public bool FileExists()
        {
            return File.Exists(_path);
        }

        public NPath EnsureDirectoryExists()
        {
            Directory.CreateDirectory(_path);
            return this;
        }

        public IEnumerable<NPath> Files(string filter, bool recurse)
        {
            return Directory.GetFiles(_path, filter, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Select(f => new NPath(f));
        }

        public IEnumerable<NPath> Files(bool recurse)
        {
            return Files("*", recurse);
        }

        public string ReadAllText()
        {
            return File.ReadAllText(_path);
        }

        public NPath WriteAllText(string contents)
        {
            File.WriteAllText(_path, contents);
            return this;
        }

        public override string ToString()
        {
            return _path;
        }

        public bool Equals(NPath other)
        {
            return !ReferenceEquals(other, null) && _path == other._path;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as NPath);
        }

        public override int GetHashCode()
        {
            return _path.GetHashCode();
        }

        public static bool operator ==(NPath a, NPath b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(NPath a, NPath b)
        {
            return !(a == b);
        }
    }

    public static class Extensions
    {
        public static void Delete(this IEnumerable<NPath> paths)
        {
            // Only files are deleted here, and a directory in the list makes File.Delete throw,
            // whereas NiceIO's Delete also removes directories.
            foreach (var path in paths.ToArray())
                File.Delete(path.ToString());
        }
    }
}
