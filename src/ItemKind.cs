namespace UltimatePrediction
{
    /// <summary>
    /// The preview category of a held item. None (the default) shows nothing.
    /// </summary>
    internal enum ItemKind
    {
        None,
        MagicBean,
        RopeCannon,
        ChainLauncher,
        Dynamite,
        WarpFungus,
        ShelfFungus,
        BounceFungus,
        RemedyFungus,
        CloudFungus,
        Launcher,
        GenericBreakable,
        GenericImpact,
        Bouncing,
        NoImpactEffect
    }

    /// <summary>
    /// The colour choices of the config. Palette.Of maps each to an RGB value.
    /// </summary>
    internal enum PreviewColor
    {
        White,
        Cyan,
        SkyBlue,
        Blue,
        Green,
        Lime,
        Yellow,
        Orange,
        Red,
        Magenta,
        Purple
    }
}
