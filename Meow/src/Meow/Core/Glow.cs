/*
 * Turns a text image with premultiplied 8-bit alpha into a blurred glow on a canvas twice as wide
 * and tall, with the source centred. Pixels are unpremultiplied, moved to linear light and
 * premultiplied again, blurred by a separable Gaussian, then resaturated and encoded back to
 * premultiplied sRGB bytes.
 */
namespace Meow.Core;

/// <summary>
/// 结果面板的光晕：对提取出的霓虹字符在 2 倍画布里进行高斯模糊。硬件着色器
/// 与软件回退各向异性，回退会由底部外抛几像素，面板下边被裁后形成看得见的阴影。
/// 带宽可分的高斯模糊各向同性，且不依赖具备着色器能力的显卡。
/// </summary>
public static class Glow
{
	public static byte[] Make(byte[] pixels, int width, int height, double sigma = 12.0,
		float saturation = 1.7f)
	{
		var canvasWidth = width * 2;
		var canvasHeight = height * 2;
		var linear = new float[256];
		for (var i = 0; i < 256; i++) linear[i] = ToLinear(i / 255f);

		var image = new float[canvasWidth * canvasHeight * 4];
		for (var row = 0; row < height; row++)
			for (var col = 0; col < width; col++)
			{
				var source = (row * width + col) * 4;
				// A 100 by 40 source puts its pixel (0,0) at column 50, row 20 of the 200 by 80
				// canvas.
				var destination = ((row + height / 2) * canvasWidth + col + width / 2) * 4;
				var alpha = pixels[source + 3] / 255f;
				// Transparent pixels are skipped, which avoids division by zero and leaves zeros.
				if (alpha == 0f) continue;
				// A stored 100 at alpha 0.5 becomes 200 before lookup; Math.Min caps values pushed
				// past 255.
				for (var channel = 0; channel < 3; channel++)
					image[destination + channel] = linear[Math.Min(255,
						(int)MathF.Round(pixels[source + channel] / alpha))] * alpha;
				image[destination + 3] = alpha;
			}

		Blur(image, canvasWidth, canvasHeight, sigma);

		// 饱和化只发生在线性光上(预乘，因此 alpha 不变)；与屏幕上的字色无关，
		// 让光晕更纯覆在桌面上。
		var result = new byte[image.Length];
		for (var i = 0; i < canvasWidth * canvasHeight; i++)
		{
			// Blurred alpha is clamped, and zero-alpha pixels stay all zero.
			var alpha = Math.Clamp(image[i * 4 + 3], 0f, 1f);
			if (alpha <= 0f) continue;
			var r = image[i * 4] / alpha;
			var g = image[i * 4 + 1] / alpha;
			var b = image[i * 4 + 2] / alpha;
			var luma = 0.2125f * b + 0.7154f * g + 0.0721f * r;
			result[i * 4] = Encode(luma + (r - luma) * saturation, alpha);
			result[i * 4 + 1] = Encode(luma + (g - luma) * saturation, alpha);
			result[i * 4 + 2] = Encode(luma + (b - luma) * saturation, alpha);
			result[i * 4 + 3] = (byte)MathF.Round(alpha * 255);
		}

		return result;

		byte Encode(float value, float alpha) =>
			(byte)MathF.Round(ToSrgb(Math.Clamp(value, 0f, 1f)) * alpha * 255f);
	}

	private static float ToLinear(float c) => c <= 0.04045f
		? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);

	private static float ToSrgb(float l) => l <= 0.0031308f
		? l * 12.92f : 1.055f * MathF.Pow(l, 1 / 2.4f) - 0.055f;

	private static void Blur(float[] image, int width, int height, double sigma)
	{
		// A sigma of 12 gives radius 36 and 73 taps; taps outside the canvas are skipped without
		// renormalising, so glow that reaches an edge is dimmed there.
		var radius = (int)Math.Ceiling(sigma * 3);
		var kernel = new float[radius * 2 + 1];
		for (var i = -radius; i <= radius; i++)
			kernel[i + radius] = (float)Math.Exp(-i * i / (2 * sigma * sigma));
		var sum = kernel.Sum();
		for (var i = 0; i < kernel.Length; i++) kernel[i] /= sum;

		var buffer = new float[image.Length];
		for (var y = 0; y < height; y++)
			for (var x = 0; x < width; x++)
				for (var c = 0; c < 4; c++)
				{
					var value = 0f;
					for (int k = 0, sx = x - radius; k < kernel.Length; k++, sx++)
						if (sx >= 0 && sx < width)
							value += image[(y * width + sx) * 4 + c] * kernel[k];
					buffer[(y * width + x) * 4 + c] = value;
				}

		for (var y = 0; y < height; y++)
			for (var x = 0; x < width; x++)
				for (var c = 0; c < 4; c++)
				{
					var value = 0f;
					for (int k = 0, sy = y - radius; k < kernel.Length; k++, sy++)
						if (sy >= 0 && sy < height)
							value += buffer[(sy * width + x) * 4 + c] * kernel[k];
					image[(y * width + x) * 4 + c] = value;
				}
	}
}
