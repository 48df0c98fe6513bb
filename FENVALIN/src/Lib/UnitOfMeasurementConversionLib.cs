/*
 * Converts between AutoCAD drawing units through per-inch factors, and picks a paper-space to
 * model-space scale for a unit. GetConversionFactor and Convert both read the one factor table in
 * ConversionFactorFromInches, so changing a case there changes both; the scale table in
 * PaperSpaceToModelSpaceScaleFactor is separate.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace FENVALIN.Lib;

/// <summary>
/// Factors are expressed per inch: a factor multiplies a length in inches to give the target unit.
/// </summary>
public static class UnitOfMeasurementConversionLib
{
    /// <summary>
    /// Extension form of the factor lookup, e.g. Feet returns 1/12, so a 24-inch length multiplied
    /// by it gives 2.
    /// </summary>
    public static double GetConversionFactor(this UnitsValue targetUnit)
    {
        return ConversionFactorFromInches(targetUnit);
    }

    private static double ConversionFactorFromInches(UnitsValue targetUnit)
    {
        var conversionFactor = 1.0;
        // Units not listed, and those listed with no value, keep 1.0 and behave like inches.
        switch (targetUnit)
        {
            case UnitsValue.Centimeters:
                conversionFactor = 2.54;
                break;
            case UnitsValue.Decimeters:
                // Metric factors derive from the centimeter value: 1 inch is 2.54 cm, so 0.254 dm
                // and 0.00254 dam; meters likewise divide millimeters' 25.4 by 1000.
                conversionFactor = 2.54 / 10.0;
                break;
            case UnitsValue.Dekameters:
                conversionFactor = 2.54 / 1000.0;
                break;
            case UnitsValue.Feet:
                conversionFactor = 1.0 / 12.0;
                break;
            case UnitsValue.Inches:
                conversionFactor = 1.0;
                break;
            case UnitsValue.Meters:
                conversionFactor = 25.4 / 1000.0;
                break;
            case UnitsValue.Millimeters:
                conversionFactor = 25.4;
                break;
            case UnitsValue.Yards:
                conversionFactor = 1.0 / 36.0;
                break;
            case UnitsValue.Undefined:
                break;
            case UnitsValue.Hectometers:
                break;
            case UnitsValue.Gigameters:
                break;
            case UnitsValue.Astronomical:
                break;
            case UnitsValue.LightYears:
                break;
            case UnitsValue.Parsecs:
                break;
        }

        return conversionFactor;
    }

    /// <summary>
    /// Every factor in the table is nonzero, so the division never divides by zero; a unit with no
    /// factor converts as if it were inches.
    /// </summary>
    public static double Convert(UnitsValue fromUnits, UnitsValue toUnits)
    {
        // Ratio of per-inch factors, e.g. inches to millimeters is 25.4 / 1 = 25.4, and
        // millimeters to meters is 0.0254 / 25.4 = 0.001.
        return ConversionFactorFromInches(toUnits) / ConversionFactorFromInches(fromUnits);
    }

    /// <summary>
    /// Nanometers and Kilometers get 20 here, although the conversion table leaves them at 1.0; any
    /// unit with no case keeps 1.0.
    /// </summary>
    public static double PaperSpaceToModelSpaceScaleFactor(UnitsValue targetUnit)
    {
        var conversionFactor = 1.0;
        // Metric units share 20 and imperial units, including Undefined, share 48; the
        // astronomical units keep 1.0.
        switch (targetUnit)
        {
            case UnitsValue.Millimeters:
            case UnitsValue.Centimeters:
            case UnitsValue.Meters:
            case UnitsValue.Kilometers:
            case UnitsValue.Nanometers:
            case UnitsValue.Decimeters:
            case UnitsValue.Dekameters:
            case UnitsValue.Hectometers:
            case UnitsValue.Gigameters:
                conversionFactor = 20;
                break;
            case UnitsValue.Inches:
            case UnitsValue.Feet:
            case UnitsValue.Miles:
            case UnitsValue.MicroInches:
            case UnitsValue.Yards:
                conversionFactor = 48;
                break;
            case UnitsValue.Undefined:
                conversionFactor = 48;
                break;
            case UnitsValue.Astronomical:
                break;
            case UnitsValue.LightYears:
                break;
            case UnitsValue.Parsecs:
                break;
        }

        return conversionFactor;
    }
}
