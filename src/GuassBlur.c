/*
 * GuassBlur: the native Gaussian blur that FrmTest calls. It works in place on locked pixel
 * memory, one row every Stride bytes, rows then columns, each channel on its own. The filter is
 * Young and van Vliet's recursive Gaussian (1995), so the work per pixel does not grow with
 * Radius, the standard deviation. Pixels past the border are taken as the edge pixel.
 */
#include <math.h>
#include <stdlib.h>

/* Blurs Count samples, Step bytes apart, from Data, through the buffer Line. */
static void BlurLine(unsigned char *Data, int Count, int Step, double *Line, double B, double B1, double B2, double B3)
{
    int X;
    double W1, W2, W3;
    W1 = W2 = W3 = Data[0];
    for (X = 0; X < Count; X++)
    {
        Line[X] = B * Data[X * Step] + B1 * W1 + B2 * W2 + B3 * W3;
        W3 = W2; W2 = W1; W1 = Line[X];
    }
    W2 = W3 = W1;
    for (X = Count - 1; X >= 0; X--)
    {
        double V = B * Line[X] + B1 * W1 + B2 * W2 + B3 * W3;
        W3 = W2; W2 = W1; W1 = V;
        Data[X * Step] = V < 0 ? 0 : V > 255 ? 255 : (unsigned char)(V + 0.5);
    }
}

static void GuassBlur(unsigned char *Scan0, int Width, int Height, int Stride, float Radius, int Channels)
{
    double Q, Q2, Q3, B0, B1, B2, B3, B;
    double *Line = (double *)malloc(sizeof(double) * (Width > Height ? Width : Height));
    int X, Y, C;
    Q = Radius >= 2.5 ? 0.98711 * Radius - 0.96330 : 3.97156 - 4.14554 * sqrt(1 - 0.26891 * Radius);
    Q2 = Q * Q; Q3 = Q2 * Q;
    B0 = 1.57825 + 2.44413 * Q + 1.4281 * Q2 + 0.422205 * Q3;
    B1 = (2.44413 * Q + 2.85619 * Q2 + 1.26661 * Q3) / B0;
    B2 = -(1.4281 * Q2 + 1.26661 * Q3) / B0;
    B3 = 0.422205 * Q3 / B0;
    B = 1 - (B1 + B2 + B3);
    for (Y = 0; Y < Height; Y++)
        for (C = 0; C < Channels; C++)
            BlurLine(Scan0 + Y * Stride + C, Width, Channels, Line, B, B1, B2, B3);
    for (X = 0; X < Width * Channels; X++)
        BlurLine(Scan0 + X, Height, Stride, Line, B, B1, B2, B3);
    free(Line);
}

void GuassBlurGray(unsigned char *Scan0, int Width, int Height, int Stride, float Radius)
{
    GuassBlur(Scan0, Width, Height, Stride, Radius, 1);
}

void GuassBlurRGB(unsigned char *Scan0, int Width, int Height, int Stride, float Radius)
{
    GuassBlur(Scan0, Width, Height, Stride, Radius, Stride / Width);
}
