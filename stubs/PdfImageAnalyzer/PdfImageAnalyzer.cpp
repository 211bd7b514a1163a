// Stand-in for PdfImageAnalyzer64.dll (not shipped), the native library PdfImageProcessor.cs calls:
// finds a template image (a PDF area rendered as a png) on a page image over OpenCV's
// matchTemplate. Built by gcc into PdfImageAnalyzer64.dll, a shared library for Mono on Linux.
//
// Both images are compared by their dark pixels (ink), leaving out the template's masked areas
// (its variable parts). A match is a place where the ink of the template and of the page agree on
// at least half of the pixels either has ink; Max is that share (1 for the same ink), Points the
// number of ink pixels they share. Matches do not overlap: of overlapping places the best is kept.
#include <opencv2/imgcodecs.hpp>
#include <opencv2/imgproc.hpp>
#include <algorithm>
#include <string>
#include <vector>

struct PdfImageRect { int X, Y, Width, Height; };
struct PdfImagePoint { int X, Y; double Max; int Points; };
struct MatchResult { std::vector<PdfImagePoint> points; };

static const double MinShare = 0.5;

// The UTF-8 path of a UTF-16 string, as Mono passes LPWStr.
static std::string Utf8(const char16_t* text)
{
    std::string out;
    for (; *text; text++)
    {
        unsigned int c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) out += (char)c;
        else if (c < 0x800) { out += (char)(0xC0 | c >> 6); out += (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out += (char)(0xE0 | c >> 12); out += (char)(0x80 | (c >> 6 & 0x3F)); out += (char)(0x80 | (c & 0x3F)); }
        else { out += (char)(0xF0 | c >> 18); out += (char)(0x80 | (c >> 12 & 0x3F)); out += (char)(0x80 | (c >> 6 & 0x3F)); out += (char)(0x80 | (c & 0x3F)); }
    }
    return out;
}

// 1 where the image is dark, else 0.
static cv::Mat Ink(const std::string& path)
{
    cv::Mat gray = cv::imread(path, cv::IMREAD_GRAYSCALE), ink;
    if (gray.empty())
        return gray;
    cv::threshold(gray, ink, 127, 1, cv::THRESH_BINARY_INV);
    ink.convertTo(ink, CV_32F);
    return ink;
}

extern "C" const char* DllVersion()
{
    return "1.0.0.0";
}

extern "C" MatchResult* MatchTemplate(const char16_t* imagePath, const char16_t* templatePath, const PdfImageRect* maskAreas, int maskAreaCount)
{
    auto result = new MatchResult();
    cv::Mat page = Ink(Utf8(imagePath)), templ = Ink(Utf8(templatePath));
    if (page.empty() || templ.empty() || templ.cols > page.cols || templ.rows > page.rows)
        return result;
    cv::Mat unmasked(templ.size(), CV_32F, cv::Scalar(1));
    for (int i = 0; i < maskAreaCount; i++)
    {
        cv::Rect area = cv::Rect(maskAreas[i].X, maskAreas[i].Y, maskAreas[i].Width, maskAreas[i].Height) & cv::Rect(0, 0, templ.cols, templ.rows);
        unmasked(area).setTo(0);
    }
    templ = templ.mul(unmasked);
    double templateInk = cv::sum(templ)[0];
    if (templateInk == 0)
        return result;

    // Shared ink and the page's ink under the unmasked template, at every place.
    cv::Mat shared, pageInk;
    cv::matchTemplate(page, templ, shared, cv::TM_CCORR);
    cv::matchTemplate(page, unmasked, pageInk, cv::TM_CCORR);
    std::vector<PdfImagePoint> candidates;
    for (int y = 0; y < shared.rows; y++)
        for (int x = 0; x < shared.cols; x++)
        {
            double both = shared.at<float>(y, x), either = templateInk + pageInk.at<float>(y, x) - both;
            if (both / either >= MinShare - 0.01)
                candidates.push_back({ x, y, both / either, 0 });
        }
    std::sort(candidates.begin(), candidates.end(), [](const PdfImagePoint& a, const PdfImagePoint& b) { return a.Max > b.Max; });

    for (auto& candidate : candidates)
    {
        bool overlaps = std::any_of(result->points.begin(), result->points.end(), [&](const PdfImagePoint& p) {
            return std::abs(p.X - candidate.X) < templ.cols && std::abs(p.Y - candidate.Y) < templ.rows; });
        if (overlaps)
            continue;
        // The share counted exactly, pixel by pixel.
        cv::Mat window = page(cv::Rect(candidate.X, candidate.Y, templ.cols, templ.rows)).mul(unmasked);
        int both = cv::countNonZero(window.mul(templ)), either = cv::countNonZero(window + templ);
        double share = (double)both / either;
        if (share >= MinShare)
            result->points.push_back({ candidate.X, candidate.Y, share, both });
    }
    return result;
}

extern "C" int GetMatchResultPointsCount(MatchResult* result)
{
    return result == nullptr ? 0 : (int)result->points.size();
}

extern "C" void FillMatchResultPoints(MatchResult* result, PdfImagePoint* points)
{
    if (result != nullptr)
        std::copy(result->points.begin(), result->points.end(), points);
}

extern "C" void FreeMatchResult(MatchResult* result)
{
    delete result;
}
