/*
 * Flattens a decoded MtpPropertyList into one object with typed fields. Parse walks every property
 * once and copies each recognised code into its matching field. Codes it does not recognise are
 * ignored, and fields with no matching property keep their default values. When a code appears
 * twice, the later entry wins.
 */
using System;
using System.Linq;
using BelsaNex.Common;

namespace BelsaNex.Mtp
{
    // media related properties
    class MtpBasicProperties
    {
        public UInt32 StorageID;
        public UInt16 ObjectFormatCode;
        public UInt64 ObjectSize;
        public BigInteger PersistentUniqueObjectIdentifier;
        public string Name;
        public UInt32 ParentObject;
        public string DateCreated;
        public UInt32 Duration;
        public byte[] Thumbnail;
        public UInt32 ChildNum;
        public string MimeType;
        public string DateModified;
        public UInt32 ChildNum_No_Cate;
        /// <summary>
        /// Fields are filled by exact code comparison; for example, a property with code 0xDC0B and
        /// a boxed UInt32 value sets ParentObject. Each cast unboxes or casts the stored object
        /// directly, so the value must already have exactly the field's type, or an
        /// InvalidCastException escapes to the caller.
        /// </summary>
        public static MtpBasicProperties Parse(MtpPropertyList list)
        {
            // An empty list is only logged. Parsing still runs and returns an instance with every
            // field at its default.
            if(list.Properties.Count <1)
            {
                Logger.Instance.Error("MtpBasicProperties:Parse","property count < 1");
            }
            MtpBasicProperties props = new MtpBasicProperties();

            foreach (MtpProperty oneprop in list.Properties)
            {
                if (oneprop.ProperyCode == 0xDC01)
                {
                    props.StorageID = (uint)oneprop.PropertyValue;
                }
                else if (oneprop.ProperyCode == 0xDC02)
                {
                    props.ObjectFormatCode = (ushort)oneprop.PropertyValue;
                }
                else if (oneprop.ProperyCode == 0xDC04)
                {
                    props.ObjectSize = (UInt64)oneprop.PropertyValue;
                }
                else if (oneprop.ProperyCode == 0xDC41)
                {
                    props.PersistentUniqueObjectIdentifier = (BigInteger)oneprop.PropertyValue;
                }
                else if (oneprop.ProperyCode == 0xdc07)
                {
                    props.Name = (string)oneprop.PropertyValue;
                }
                else if (oneprop.ProperyCode == 0xDC0B)
                {
                    props.ParentObject = (UInt32)oneprop.PropertyValue;
                }
                else if ((oneprop.ProperyCode == 0xe002))
                {
                    props.Thumbnail = (byte[])oneprop.PropertyValue;
                }
                else if ((oneprop.ProperyCode == 0xe001))
                {
                    props.ChildNum = (UInt32)oneprop.PropertyValue;
                }
                else if ((oneprop.ProperyCode == 0xe003))
                {
                    props.MimeType = (string)oneprop.PropertyValue;
                }
                else if ((oneprop.ProperyCode == 0xdc4e))
                {
                    props.DateCreated = (string)oneprop.PropertyValue;
                }
                else if ((oneprop.ProperyCode == 0xdc89))
                {
                    props.Duration = (UInt32)oneprop.PropertyValue;
                }
                else if ((oneprop.ProperyCode == 0xdc09))
                {
                    props.DateModified = (string)oneprop.PropertyValue;
                }
                else if (oneprop.ProperyCode == 0xe004)
                {
                    props.ChildNum_No_Cate = (UInt32)oneprop.PropertyValue;
                }
            }
            return props;
        }
    }
}
