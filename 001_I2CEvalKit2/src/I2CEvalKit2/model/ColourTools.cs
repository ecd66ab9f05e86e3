using System.Windows.Media;

namespace I2CEvalKit2.model;

/*!
 * Utility functions for managing colours 
*/
public static class ColourTools
{
  /*!
   *  @brief Convert from RGB Colour to 565 VRGB Colour
   *  @param color the RGB colour to be converted
   *  @return the colour represented in VRGB format
  */
  public static short VRGBfromColor(Color color)
  {
    // Keeps the top 5 bits of each channel, giving three 5-bit fields.
    byte red = (byte)(color.R >> 3);
    byte green = (byte)(color.G >> 3);
    byte blue = (byte)(color.B >> 3);

    // Packs red into bits 10-14, green into 5-9 and blue into 0-4; white becomes 31*1024+31*32+31
    // = 32767.
    return (short)(red * 1024 + green * 32 + blue);
  }

  /*!
   *  @brief Convert from HSL Colour to RGB Colour
   *  @note Supplied Hue, fully saturated at the set lightness
   *  @param h Hue value
   *  @return the colour represented in RGB format
  */
  public static Color RGBfromH(float h)
  {
    // Splits the hue into six 60 degree segments; 90 gives segment 1 at 0.5, so red about 127,
    // green 255.
    float segfloat = h / 60;
    int seg = (int)Math.Floor(segfloat);
    float segpt = segfloat - seg;

    switch (seg)
    {
      case 0:
        return Color.FromRgb(255, (byte)(255 * segpt), 0);
      case 1:
        return Color.FromRgb((byte)(255 - 255 * segpt), 255, 0);
      case 2:
        return Color.FromRgb(0, 255, (byte)(255 * segpt));
      case 3:
        return Color.FromRgb(0, (byte)(255 - 255 * segpt), 255);
      case 4:
        return Color.FromRgb((byte)(255 * segpt), 0, 255);
      case 5:
        return Color.FromRgb(255, 0, (byte)(255 - 255 * segpt));
      // Hues below 0 or at 360 and above fall here and give white.
      default:
        return Color.FromRgb(255, 255, 255);
    }
  }

  /*!
 *   @brief Convert from 565 VRGB Colour to RGB Colour
 *   @param val the VRGB colour to convert
 *   @return the colour represented in RGB format
 */
  public static Color RGBfromVRGB(short val)
  {
    // Reverses VRGBfromColor: each 5-bit field is shifted back to the top of its byte, so 32767
    // gives 248,248,248.
    ushort val2 = (ushort)val;
    int r = val2 & 0b_11111_0000000000;
    int g = val2 & 0b_11111_00000;
    int b = val2 & 0b_11111;
    byte rByte = (byte)(r >> 7);
    byte gByte = (byte)(g >> 2);
    byte bByte = (byte)(b << 3);
    return Color.FromRgb(rByte, gByte, bByte);
  }

  /*!
   *   @brief Convert from RGB Colour to Hue value
   *   @param col the colour to convert
   *   @return the colour's Hue value [0,360]
*/
  public static float HfromRGB(Color col)
  {
    List<float> vals = new List<float> { col.R, col.G, col.B };
    // The smallest channel picks which pair of primaries the hue lies between.
    int indexMin = vals.IndexOf(vals.Min());

    //If all colour components are the same, an arbitary offset is required so that two components are not the same.
    for (int i = 0; i < vals.Count; i++)
    {
      vals[i] += (i + 1) * 0.0001f;
    }

    float scale = 0;
    float invscale = 0;
    float h = 0;

    switch (indexMin)
    {
      //The fully saturated colours are:
      //Red (255,0,0)
      //Green (0,255,0)
      //Blue (0,0,255)

      case 0: // The lowest of the three is the red component, so it is either Green or Blue
              // Therefore, it is between 120* and 240*
        h = 3f;
        scale = vals[1] / vals[2];
        invscale = vals[2] / vals[1];
        break;
      case 1: //The lowest of the three is the Green component, so it is either Blue or Red
              // Therefore, it is between 240* and 360*
        h = 5f;
        scale = vals[2] / vals[0];
        invscale = vals[0] / vals[2];
        break;
      case 2: // The lowest of the three is the Blue component, so it is either Red or Green
              // Therefore, it is between 360* and 120*
        h = 1f;
        scale = vals[0] / vals[1];
        invscale = vals[1] / vals[0];
        break;
    }

    //Adjust scale bounds back to [0,1]
    if (scale < invscale)
    {
      h += 1 - scale;
    }
    else if (invscale < scale)
    {
      h -= 1 - invscale;
    }

    return h*60;
  }
}
