/*
 * Serializable user shape. Profile is an ExpandoObject with dynamic members, and each avatar is a
 * delegate that yields a Stream only when invoked.
 */
using System;
using System.Dynamic;
using System.IO;

namespace Velrania.Server.Core.Dto
{
    [Serializable]
    public class UserDto
    {
        public string Id { get; set; }

        public string Username { get; set; }

        public string Email { get; set; }

        public string Name { get; set; }

        public bool IsPasswordSet { get; set; }

        public bool IsActive { get; set; }

        public bool IsLockedOut { get; set; }

        public ExpandoObject Profile { get; set; }

        public Func<Stream> LargeAvatar { get; set; }

        public Func<Stream> SmallAvatar { get; set; }
    }
}
