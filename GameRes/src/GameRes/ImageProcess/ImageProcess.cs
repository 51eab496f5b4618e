/*
 * Converts a bitmap to grey, picks a black-and-white cutoff by iterating on the grey histogram,
 * and applies that cutoff to every pixel. The threshold code reads only the red channel, so it
 * expects ToGrey to have run first. All three methods work pixel by pixel through GetPixel and
 * SetPixel and change the bitmap in place.
 */
using System.Drawing;

namespace GameRes.ImageProcess
{
    class ImageProcess
    {
        public static void ToGrey(Bitmap image)
        {
            Color photoCol;
            for (int i = 0; i < image.Width; i++)
            {
                for (int k = 0; k < image.Height; k++)
                {
                    photoCol = image.GetPixel(i, k);
                    // Weighted luminance, truncated toward zero; for example R=100, G=150, B=50
                    // gives 29.9+88.05+5.7=123.65, so grey is 123.
                    int grey = (int)(0.299 * photoCol.R + 0.587 * photoCol.G + 0.114 * photoCol.B);
                    image.SetPixel(i, k, Color.FromArgb(grey, grey, grey));
                }
            }
        }

        /// <summary>
        /// 迭代法计算二值化阈值
        /// </summary>
        /// <returns>阈值</returns>
        public static unsafe int IterativeThreshold(Bitmap image)
        {
            int[] histogram = new int[256];
            int minValue = 255, maxValue = 0;
            Color photoCol;
            int threshold = -1;//阈值

            //构建灰度直方图 
            fixed (int* histo = &histogram[0])
            {
                //构建描述数组          
                for (int i = 0; i < image.Width; ++i)
                {
                    for (int k = 0; k < image.Height; ++k)
                    {
                        photoCol = image.GetPixel(i, k);

                        (*(histo + photoCol.R))++;
                        if (photoCol.R > maxValue)
                        {
                            maxValue = photoCol.R;
                        }
                        if (photoCol.R < minValue)
                        {
                            minValue = photoCol.R;
                        }
                    }
                }
                int bestThreshold;

                // The first guess is the midpoint of the darkest and brightest values; for example
                // min 20 and max 220 give 120.
                bestThreshold = (minValue + maxValue) / 2;

                // Stops once the new guess equals the last one, or after 100 rounds; threshold
                // then holds the last value tried.
                for (int i = 0; threshold != bestThreshold && i < 100; ++i)
                {
                    threshold = bestThreshold;
                    //开始用阈值计算前景与背景色平均值 
                    int minA = 0; int minC = 0;
                    int maxA = 0; int maxC = 0;

                    // The lower group sums histogram bins from minValue up to threshold-1, and the
                    // upper group sums from maxValue down to threshold+1, so pixels exactly at the
                    // threshold are in neither group.
                    int* pHis = histo + minValue;

                    for (int k = minValue; k < threshold; ++k)
                    {

                        minA += *pHis * k;
                        minC += *pHis++;
                    }
                    pHis = histo + maxValue;

                    for (int k = maxValue; k > threshold; --k)
                    {
                        maxA += *pHis * k;
                        maxC += *pHis--;
                    }
                    // The new threshold is the mean of the two group averages, in integer
                    // division, e.g. averages 60 and 180 give 120. An empty group counts as the
                    // threshold itself, so a single-valued image keeps its value.
                    bestThreshold = ((minC == 0 ? threshold : minA / minC) + (maxC == 0 ? threshold : maxA / maxC)) / 2;

                    //遍历完为止计算出全部结果 
                }
            }
            return threshold;
        }

        //阈值区分目标和背景并给出结果 

        /// <summary>
        /// 图像二值化
        /// </summary>
        /// <param name="threshold">阈值</param>
        /// <param name="image">Bitmap</param>
        public static void Thresholding(int threshold, Bitmap image)
        {
            Color photoCol;
            for (int i = 0; i < image.Width; ++i)
            {
                for (int k = 0; k < image.Height; ++k)
                {
                    // Only the red channel is tested, which matches the other channels once the
                    // image is grey.
                    photoCol = image.GetPixel(i, k);
                    // A value equal to threshold becomes black.
                    if (photoCol.R > threshold)
                        //如果大于阈值，设为白    
                        image.SetPixel(i, k, Color.FromArgb(255, 255, 255));
                    else
                        //小于阈值设为黑    
                        image.SetPixel(i, k, Color.FromArgb(0, 0, 0));

                }
            }
        }
    }
}
