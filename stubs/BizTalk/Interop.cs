// Stand-in for BizTalk Server's pipeline interop types: only what MsgUtils uses or implements.
using System;
using System.Collections;
using System.IO;

namespace Microsoft.BizTalk.Component.Interop
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ComponentCategoryAttribute : Attribute
    {
        public ComponentCategoryAttribute(string category) { }
    }

    public static class CategoryTypes
    {
        public const string CATID_PipelineComponent = "PipelineComponent";
        public const string CATID_Any = "Any";
    }

    /// <summary>
    /// Empty here, unlike BizTalk's IPipelineContext, which offers members such as
    /// GetMessageFactory.
    /// </summary>
    public interface IPipelineContext { }

    public interface IComponent
    {
        Message.Interop.IBaseMessage Execute(IPipelineContext pc, Message.Interop.IBaseMessage inmsg);
    }

    public interface IBaseComponent
    {
        string Name { get; }
        string Version { get; }
        string Description { get; }
    }

    public interface IPropertyBag
    {
        void Read(string propName, out object ptrVar, int errorLog);
        void Write(string propName, ref object ptrVar);
    }

    public interface IPersistPropertyBag
    {
        void GetClassID(out Guid classID);
        void InitNew();
        void Load(IPropertyBag propertyBag, int errorLog);
        void Save(IPropertyBag propertyBag, bool clearDirty, bool saveAllProperties);
    }

    public interface IComponentUI
    {
        IntPtr Icon { get; }
        IEnumerator Validate(object projectSystem);
    }
}

namespace Microsoft.BizTalk.Message.Interop
{
    public interface IBaseMessage
    {
        IBaseMessagePart BodyPart { get; }
        IBaseMessageContext Context { get; }
    }

    public interface IBaseMessagePart
    {
        Stream Data { get; set; }
        Stream GetOriginalDataStream();
    }

    /// <summary>
    /// Only Read here; BizTalk's IBaseMessageContext also has Write and Promote.
    /// </summary>
    public interface IBaseMessageContext
    {
        object Read(string name, string ns);
    }
}
