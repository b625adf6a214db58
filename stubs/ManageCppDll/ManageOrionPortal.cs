// Stand-in for the ReadSense Orion SDK wrapper (ManageCppDll.ManageOrionPortal) and its cloud: sign-in, recognition
// of a picture against a group, creating persons, adding them to groups and to devices. Persons are told apart by the
// bytes of their picture; the data lives in this process. Answers are the SDK's JSON texts.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ManageCppDll
{
    /// <summary>
    /// 像素格式
    /// </summary>
    public enum rs_x_pixel_format_t
    {
        rs_pixel_format_bgr24 = 1
    }

    /// <summary>
    /// 图像数据
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RSXImage
    {
        public rs_x_pixel_format_t nFormat;
        public int nBufLength;
        public IntPtr pData;
    }

    /// <summary>
    /// 人员基本信息
    /// </summary>
    public class RSPersonBaseInfo
    {
        public string name;
        public string phone;
        public string email;
        public int age;
        public int gender;
    }

    public class ManageOrionPortal
    {
        private class Person
        {
            public string Uuid;
            public string Hash;
            public RSPersonBaseInfo Info;
            public List<string> Devices = new List<string>();
        }

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, Person> _persons = new Dictionary<string, Person>();
        private static readonly Dictionary<string, List<string>> _groups = new Dictionary<string, List<string>>();

        private string _host;
        private int _port;
        private bool _login;

        /// <summary>
        /// 设置云平台地址
        /// </summary>
        public void RSSetSrvaddr(string host, int port)
        {
            _host = host;
            _port = port;
        }

        /// <summary>
        /// 登录云平台
        /// </summary>
        public string RSLogin(string appKey, string appSecret)
        {
            if (string.IsNullOrEmpty(_host))
            {
                return Error("server address not set");
            }
            _login = !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(appSecret);
            if (!_login)
            {
                return Error("invalid app_key or app_secret");
            }
            return "{\"status\":\"ok\",\"data\":{\"server\":\"" + Escape(_host + ":" + _port) + "\"}}";
        }

        /// <summary>
        /// 在群组中识别图片中的人脸，limit为最多返回的候选数（0不限）
        /// </summary>
        public string RSFaceRecognition(RSXImage image, string groupId, int limit)
        {
            if (!_login)
            {
                return Error("not logged in");
            }
            string hash = Hash(image);
            if (hash == null)
            {
                return Error("empty image");
            }
            StringBuilder candidates = new StringBuilder();
            int count = 0;
            lock (_lock)
            {
                List<string> members;
                if (_groups.TryGetValue(groupId ?? string.Empty, out members))
                {
                    foreach (string uuid in members)
                    {
                        if (_persons[uuid].Hash == hash && (limit <= 0 || count < limit))
                        {
                            candidates.Append(count == 0 ? "" : ",").Append("{\"person_uuid\":\"").Append(uuid).Append("\",\"score\":1.0}");
                            count++;
                        }
                    }
                }
            }
            string face = count == 0 ? "{\"face_id\":0}" : "{\"face_id\":0,\"candidates\":[" + candidates + "]}";
            return "{\"status\":\"ok\",\"data\":{\"imagewithcandidate\":{\"faces\":[" + face + "]}}}";
        }

        /// <summary>
        /// 新建人员
        /// </summary>
        public string RSCreatePerson(RSPersonBaseInfo person, RSXImage image)
        {
            if (!_login)
            {
                return Error("not logged in");
            }
            string hash = Hash(image);
            if (hash == null)
            {
                return Error("empty image");
            }
            Person p = new Person();
            p.Uuid = Guid.NewGuid().ToString("N");
            p.Hash = hash;
            p.Info = person;
            lock (_lock)
            {
                _persons.Add(p.Uuid, p);
            }
            return "{\"status\":\"ok\",\"data\":{\"person\":{\"person_uuid\":\"" + p.Uuid + "\",\"name\":\"" + Escape(person.name) + "\"}}}";
        }

        /// <summary>
        /// 把人员加入群组
        /// </summary>
        public string RSGroupAddPerson(string groupId, ArraySegment<string> persons)
        {
            if (!_login)
            {
                return Error("not logged in");
            }
            lock (_lock)
            {
                foreach (string uuid in persons)
                {
                    if (!_persons.ContainsKey(uuid))
                    {
                        return Error("person not found: " + uuid);
                    }
                }
                List<string> members;
                if (!_groups.TryGetValue(groupId ?? string.Empty, out members))
                {
                    members = new List<string>();
                    _groups.Add(groupId ?? string.Empty, members);
                }
                foreach (string uuid in persons)
                {
                    if (!members.Contains(uuid))
                    {
                        members.Add(uuid);
                    }
                }
            }
            return "{\"status\":\"ok\",\"data\":{\"group_uuid\":\"" + Escape(groupId) + "\"}}";
        }

        /// <summary>
        /// 把人员下发到设备
        /// </summary>
        public string RSBatchDeviceAddPerson(string personUuid, ArraySegment<string> devices)
        {
            if (!_login)
            {
                return Error("not logged in");
            }
            lock (_lock)
            {
                Person p;
                if (!_persons.TryGetValue(personUuid ?? string.Empty, out p))
                {
                    return Error("person not found: " + personUuid);
                }
                foreach (string device in devices)
                {
                    if (string.IsNullOrEmpty(device))
                    {
                        return Error("device uuid empty");
                    }
                    if (!p.Devices.Contains(device))
                    {
                        p.Devices.Add(device);
                    }
                }
            }
            return "{\"status\":\"ok\",\"data\":{\"person_uuid\":\"" + personUuid + "\"}}";
        }

        private static string Hash(RSXImage image)
        {
            if (image.pData == IntPtr.Zero || image.nBufLength <= 0)
            {
                return null;
            }
            byte[] data = new byte[image.nBufLength];
            Marshal.Copy(image.pData, data, 0, data.Length);
            using (SHA1 sha = SHA1.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty);
            }
        }

        private static string Error(string message)
        {
            return "{\"status\":\"error\",\"message\":\"" + Escape(message) + "\"}";
        }

        private static string Escape(string s)
        {
            return (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
