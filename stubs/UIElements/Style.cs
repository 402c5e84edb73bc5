// Stand-in for UnityEngine.UIElements style values (UI Toolkit): IStyle (inline style), Length,
// StyleLength/StyleFloat/StyleColor/StyleEnum<T>/StyleKeyword and the layout/text enums.
// Values are only kept; no layout or rendering is done.
using System;
using UnityEngine;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Only Undefined is defined here, while Unity's StyleKeyword also has Null, Auto, None and
    /// Initial, so no style value in this stub can carry those keywords.
    /// </summary>
    public enum StyleKeyword { Undefined = 0 }
    public enum LengthUnit { Pixel = 0, Percent = 1 }
    /// <summary>
    /// These enums keep only some members, with Unity's numbers. In several of them the default 0
    /// of an unset style value has no name here. In Unity that 0 is Column, Auto, FlexStart,
    /// Visible, Normal, Clip or Flex.
    /// </summary>
    public enum FlexDirection { Row = 2 }
    public enum Align { Center = 2, Stretch = 4 }
    public enum Justify { Center = 1, FlexEnd = 2, SpaceBetween = 3 }
    public enum Position { Relative = 0, Absolute = 1 }
    public enum Overflow { Hidden = 1 }
    public enum WhiteSpace { NoWrap = 1 }
    public enum TextOverflow { Ellipsis = 1 }
    public enum DisplayStyle { None = 1 }
    public enum Visibility { Hidden = 1 }
    public enum PickingMode { Position = 0, Ignore = 1 }

    public struct Length : IEquatable<Length>
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        /// <summary>
        /// Both constructors set this to 0, and there are no Length.Auto() or Length.None()
        /// factories as in Unity, so IsAuto and IsNone are always false here.
        /// </summary>
        readonly int _keyword; // 0 = none, 1 = auto, 2 = none-keyword

        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; _keyword = 0; }

        public static Length Percent(float value) { return new Length(value, LengthUnit.Percent); }
        public bool IsAuto() { return _keyword == 1; }
        public bool IsNone() { return _keyword == 2; }
        public static bool operator ==(Length a, Length b) { return a.Equals(b); }
        public static bool operator !=(Length a, Length b) { return !a.Equals(b); }
        public bool Equals(Length other) { return value == other.value && unit == other.unit && _keyword == other._keyword; }
        public override bool Equals(object obj) { return obj is Length l && Equals(l); }
        public override int GetHashCode() { return HashCode.Combine(value, unit, _keyword); }

        public override string ToString()
        {
            if (IsAuto()) return "auto";
            if (IsNone()) return "none";
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture) + (unit == LengthUnit.Percent ? "%" : "px");
        }
    }

    public struct StyleLength : IEquatable<StyleLength>
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleLength(float v) : this(new Length(v)) { }
        /// <summary>
        /// Unity also lets a StyleLength be built from a StyleKeyword; this stub takes only a
        /// number or a Length, leaving keyword at Undefined.
        /// </summary>
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleLength(float v) { return new StyleLength(v); }
        public static implicit operator StyleLength(Length v) { return new StyleLength(v); }
        public bool Equals(StyleLength o) { return value == o.value && keyword == o.keyword; }
        public override bool Equals(object obj) { return obj is StyleLength s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(value, keyword); }
        public override string ToString() { return keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString(); }
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleFloat(float v) { return new StyleFloat(v); }
        public bool Equals(StyleFloat o) { return value == o.value && keyword == o.keyword; }
        public override bool Equals(object obj) { return obj is StyleFloat s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(value, keyword); }
        public override string ToString() { return keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }

    public struct StyleColor : IEquatable<StyleColor>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleColor(Color v) { return new StyleColor(v); }
        public bool Equals(StyleColor o) { return value.Equals(o.value) && keyword == o.keyword; }
        public override bool Equals(object obj) { return obj is StyleColor s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(value, keyword); }
        public override string ToString() { return keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString(); }
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleEnum<T>(T v) { return new StyleEnum<T>(v); }
        public bool Equals(StyleEnum<T> o) { return value.Equals(o.value) && keyword == o.keyword; }
        public override bool Equals(object obj) { return obj is StyleEnum<T> s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(value, keyword); }
        public override string ToString() { return keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString(); }
    }

    // The inline style of an element (VisualElement.style). Only what the project sets.
    public interface IStyle
    {
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength bottom { get; set; }
        StyleLength right { get; set; }
        StyleLength top { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleLength height { get; set; }
        StyleLength width { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength right { get; set; }
        public StyleLength top { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleLength flexBasis { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleLength height { get; set; }
        public StyleLength width { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength maxHeight { get; set; }
        public StyleLength maxWidth { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleLength minWidth { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleEnum<TextOverflow> textOverflow { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
    }
}
