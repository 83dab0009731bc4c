// Stand-in for UnityEngine.UIElements' inline style (the real engine cannot be had here): IStyle and the style
// value types with the engine's implicit conversions. Values are stored and read back; nothing is laid out.
namespace UnityEngine.UIElements
{
    public interface IStyle
    {
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength fontSize { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleFloat opacity { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor color { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
    }

    public enum LengthUnit { Pixel, Percent }

    public record struct Length(float value, LengthUnit unit = LengthUnit.Pixel)
    {
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
    }

    /// <summary>
    /// These style values hold no StyleKeyword, unlike Unity's. An unset property therefore reads
    /// back as a zero value that equals one explicitly set to 0, where Unity would mark it as
    /// unset.
    /// </summary>
    public record struct StyleLength(Length value)
    {
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v));
    }

    public record struct StyleFloat(float value)
    {
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public record struct StyleColor(Color value)
    {
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public record struct StyleEnum<T>(T value) where T : struct, System.IConvertible
    {
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    /// <summary>A background image; the texture is only held.</summary>
    public record struct StyleBackground(Texture2D texture);

    public record struct StyleBackgroundSize(BackgroundSize value);

    public enum BackgroundSizeType { Length, Cover, Contain }

    public record struct BackgroundSize(BackgroundSizeType sizeType);

    public enum Position { Relative, Absolute }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum DisplayStyle { Flex, None }
    public enum WhiteSpace { Normal, NoWrap }
    public enum Overflow { Visible, Hidden }
    public enum TextOverflow { Clip, Ellipsis }
}
