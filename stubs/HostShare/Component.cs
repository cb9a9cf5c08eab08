// Stand-in for the host program's Component assembly, which can't be had here: the object dictionary
// (UObject), the aircraft (UAV) and the link to its flight controller (TPLink), which here is the stand-in
// Aircraft in the same process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Component.UAV;
using Component.UObject;

namespace Component.UObject
{
    public class UObjMeta
    {
        public string TypeName { get; }
        public int InstCnt { get; }
        public List<(string Name, Type Type)> Fields { get; }

        public UObjMeta(string typeName, int instCnt, params (string Name, Type Type)[] fields)
        {
            TypeName = typeName;
            InstCnt = instCnt;
            Fields = fields.ToList();
        }
    }

    public class UObjBase
    {
        public UObjMeta Meta { get; }
        public ushort InstId { get; }
        public string Name => $"{Meta.TypeName}[{InstId}]";

        /// <summary>
        /// One value per field, of the field's type.
        /// </summary>
        public Dictionary<string, object> Member { get; } = new Dictionary<string, object>();

        public UObjBase(UObjMeta meta, ushort instId)
        {
            Meta = meta;
            InstId = instId;
            foreach (var field in meta.Fields)
            {
                Member[field.Name] = Convert.ChangeType(0, field.Type);
            }
        }

        /// <summary>
        /// A value set here is converted to the field's type.
        /// </summary>
        public object this[string field]
        {
            get { return Member.GetValueOrDefault(field); }
            set { Member[field] = Convert.ChangeType(value, Meta.Fields.Find(f => f.Name == field).Type); }
        }
    }

    public class UObjAdmin
    {
        private readonly Dictionary<string, UObjBase> _uobjs = new Dictionary<string, UObjBase>();

        /// <summary>
        /// Every field of every object, in order: a field's id is its index here.
        /// </summary>
        private readonly List<(UObjBase UObj, string Field)> _fields = new List<(UObjBase UObj, string Field)>();

        public List<UObjMeta> AllMeta { get; }

        public UObjAdmin(List<UObjMeta> allMeta)
        {
            AllMeta = allMeta;
            foreach (var meta in allMeta)
            {
                for (ushort i = 0; i < meta.InstCnt; i++)
                {
                    var uobj = _uobjs[$"{meta.TypeName}[{i}]"] = new UObjBase(meta, i);
                    _fields.AddRange(meta.Fields.Select(f => (uobj, f.Name)));
                }
            }
        }

        /// <summary>
        /// "Type[i]", or "Type" for instance 0; null when there is no such object.
        /// </summary>
        public UObjBase this[string name] => _uobjs.GetValueOrDefault(name.EndsWith("]") ? name : name + "[0]");

        public List<UObjBase> GetUObjs(string typeName) => _uobjs.Values.Where(u => u.Meta.TypeName == typeName).ToList();

        /// <summary>
        /// The id of "Type[i].Field", UInt32.MaxValue when unknown.
        /// </summary>
        public uint FieldId(string name)
        {
            var dot = name.LastIndexOf('.');
            var uobj = dot < 0 ? null : this[name.Substring(0, dot)];
            return (uint)_fields.IndexOf((uobj, name.Substring(dot + 1)));
        }

        /// <summary>
        /// The object and field an id names; (null, null) when unknown.
        /// </summary>
        public (UObjBase UObj, string Field) Field(uint fieldId) => fieldId < _fields.Count ? _fields[(int)fieldId] : default;
    }
}

namespace Component.TPLink
{
    public enum RspCode
    {
        OK,
        Error,
        Timeout,
    }

    /// <summary>
    /// The link to the flight controller. Every task completes at once: an aircraft that is off line gives
    /// Timeout (null for DoCmdGetUObj), an unknown object or field Error.
    /// </summary>
    public class TPLink
    {
        private readonly Aircraft _aircraft;

        public TPLink(Aircraft aircraft)
        {
            _aircraft = aircraft;
        }

        public Task<UObjBase> DoCmdGetUObj(UObjBase uobj)
        {
            var source = _aircraft.Online ? _aircraft.Read(uobj.Name) : null;
            return Task.FromResult(source == null ? null : Copy(source, uobj));
        }

        public Task<RspCode> DoCmdSetUObj(UObjBase uobj) => Reply(_aircraft.Current[uobj.Name], target => Copy(uobj, target));

        /// <summary>
        /// Copies the aircraft's values of the object "Type[i]" into the admin.
        /// </summary>
        public Task<RspCode> DoCmdGetField(UObjAdmin admin, string name)
        {
            var target = admin[name];
            return Reply(target != null && _aircraft.Online ? _aircraft.Read(name) : null, source => Copy(source, target));
        }

        public Task<RspCode> DoCmdSetField(UObjAdmin admin, uint fieldId, object value)
        {
            var (uobj, field) = admin.Field(fieldId);
            return Reply(uobj, target =>
            {
                target[field] = value;
                _aircraft.Current[target.Name][field] = value;
            });
        }

        /// <summary>
        /// Sent without waiting for the reply.
        /// </summary>
        public void SendCmdSetField(UObjAdmin admin, uint fieldId, object value) => DoCmdSetField(admin, fieldId, value);

        /// <summary>
        /// The aircraft saves the object that holds the field.
        /// </summary>
        public Task<RspCode> DoCmdSaveSetting(uint fieldId)
        {
            var uobj = _aircraft.Current.Field(fieldId).UObj;
            return Reply(uobj, source => Copy(source, _aircraft.Saved[source.Name]));
        }

        private Task<RspCode> Reply(UObjBase uobj, Action<UObjBase> command)
        {
            if (!_aircraft.Online)
            {
                return Task.FromResult(RspCode.Timeout);
            }
            if (uobj == null)
            {
                return Task.FromResult(RspCode.Error);
            }
            command(uobj);
            return Task.FromResult(RspCode.OK);
        }

        private static UObjBase Copy(UObjBase source, UObjBase target)
        {
            foreach (var field in source.Member)
            {
                target[field.Key] = field.Value;
            }
            return target;
        }
    }
}

namespace Component.UAV
{
    public class UAV
    {
        public UObjAdmin Admin { get; }
        public Component.TPLink.TPLink Link { get; }

        public UAV(Aircraft aircraft)
        {
            Admin = new UObjAdmin(Aircraft.ObjectDictionary);
            Link = new Component.TPLink.TPLink(aircraft);
        }
    }
}
