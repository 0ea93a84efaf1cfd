/*
 * Declares six attribute classes whose only state is a Name string, plus a bool flag on the last
 * one. None overrides any ValidationAttribute member, so they only carry the values given when
 * applied. With no AttributeUsage declared, each can mark any target, once per target.
 */
using System.ComponentModel.DataAnnotations;

namespace Focus.DBFactory
{
    /// <summary>
    /// 数据表别名
    /// </summary>
    public class TableNameAttribute : ValidationAttribute
    {
        //属性值
        public string Name { get; set; }

        /// <summary>
        /// The name is stored as given; a null or empty argument is not checked.
        /// </summary>
        public TableNameAttribute(string Name)
        {
            this.Name = Name;
        }
    }

    /// <summary>
    /// 关键字
    /// </summary>
    public class KeyFieldAttribute : ValidationAttribute
    {
        /// <summary>
        /// Name stays null when this form is used, as with the other parameterless constructors
        /// below.
        /// </summary>
        public KeyFieldAttribute() { }
        //属性值
        public string Name { get; set; }

        public KeyFieldAttribute(string name)
        {
            Name = name;
        }
    }

    //只能查询
    public class OnlySelectAttribute : ValidationAttribute
    {
        public OnlySelectAttribute() { }
        //属性值
        public string Name { get; set; }

        public OnlySelectAttribute(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// 字段忽略
    /// </summary>
    public class NotFieldAttribute : ValidationAttribute
    {
        public NotFieldAttribute() { }
        //属性值
        public string Name { get; set; }

        public NotFieldAttribute(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// 字段名称
    /// </summary>
    public class FieldNameAttribute : ValidationAttribute
    {
        public FieldNameAttribute() { }
        //属性值
        public string Name { get; set; }

        public FieldNameAttribute(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// 字段名称标记
    /// </summary>
    public class FieldAttribute : ValidationAttribute
    {
        /// <summary>
        /// Here isField keeps its default of false.
        /// </summary>
        public FieldAttribute() { }
        //属性值
        public bool isField { get; set; }

        //属性值
        public string Name { get; set; }

        /// <summary>
        /// Because isfield defaults to true, Field("x") sets isField to true, unlike the
        /// parameterless constructor, which leaves it false.
        /// </summary>
        public FieldAttribute(string name, bool isfield = true)
        {
            isField = isfield;
            Name = name;
        }
    }
}
