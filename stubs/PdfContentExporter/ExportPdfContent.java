// Stand-in for export-pdf-content.jar (not shipped): exports a PDF's content for DataFromPDF and
// the PDF setup, over PDFBox 2 (Debian's libpdfbox2-java):
//   java -jar export-pdf-content.jar [-password P] -format png -outputFolder DIR -textFilename NAME
//        [-dpi N] -imagePrefix PREFIX [-noAntiAlias] FILE.pdf [-lines]
// writes DIR/PREFIX<n>.<format>, each page rendered at N dpi (96 when not given); DIR/NAME.json,
// {"Pages":[{"PageNumber","Width","Height","Words":[{"Word","Left","Top","Right","Bottom",
// "Baseline"}]}]} in page units from the top left; with -lines, DIR/lines.json, the pages'
// horizontal and vertical lines ({"X","Y","Length"}, at least half an inch of dark pixels) in
// pixels of the page images. A wrong password or a missing file ends with the exception
// (InvalidPasswordException, FileNotFoundException) on standard error.
import java.awt.RenderingHints;
import java.awt.image.BufferedImage;
import java.io.File;
import java.io.FileNotFoundException;
import java.io.IOException;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.util.List;
import javax.imageio.ImageIO;
import org.apache.pdfbox.pdmodel.PDDocument;
import org.apache.pdfbox.pdmodel.PDPage;
import org.apache.pdfbox.pdmodel.common.PDRectangle;
import org.apache.pdfbox.pdmodel.font.PDFontDescriptor;
import org.apache.pdfbox.rendering.ImageType;
import org.apache.pdfbox.rendering.PDFRenderer;
import org.apache.pdfbox.text.PDFTextStripper;
import org.apache.pdfbox.text.TextPosition;

public class ExportPdfContent {
    public static void main(String[] args) throws IOException {
        String password = "", format = "png", outputFolder = ".", textFilename = "Words", imagePrefix = "Page", fileName = null;
        float dpi = 96;
        boolean antiAlias = true, lines = false;
        for (int i = 0; i < args.length; i++) {
            switch (args[i]) {
                case "-password": password = args[++i]; break;
                case "-format": format = args[++i]; break;
                case "-outputFolder": outputFolder = args[++i]; break;
                case "-textFilename": textFilename = args[++i]; break;
                case "-dpi": dpi = Float.parseFloat(args[++i].replace(',', '.')); break;
                case "-imagePrefix": imagePrefix = args[++i]; break;
                case "-noAntiAlias": antiAlias = false; break;
                case "-lines": lines = true; break;
                default: fileName = args[i];
            }
        }
        File file = new File(fileName);
        if (!file.isFile())
            throw new FileNotFoundException(fileName);
        try (PDDocument document = PDDocument.load(file, password)) {
            PDFRenderer renderer = new PDFRenderer(document);
            if (!antiAlias) {
                RenderingHints hints = new RenderingHints(RenderingHints.KEY_ANTIALIASING, RenderingHints.VALUE_ANTIALIAS_OFF);
                hints.put(RenderingHints.KEY_TEXT_ANTIALIASING, RenderingHints.VALUE_TEXT_ANTIALIAS_OFF);
                renderer.setRenderingHints(hints);
            }
            StringBuilder words = new StringBuilder("{\"Pages\":[");
            StringBuilder pageLines = new StringBuilder("{\"Pages\":[");
            for (int p = 0; p < document.getNumberOfPages(); p++) {
                PDPage page = document.getPage(p);
                PDRectangle box = page.getCropBox();
                boolean turned = page.getRotation() % 180 != 0;
                String head = (p > 0 ? "," : "") + "{\"PageNumber\":" + (p + 1) + ",\"Width\":" + (turned ? box.getHeight() : box.getWidth())
                    + ",\"Height\":" + (turned ? box.getWidth() : box.getHeight());
                words.append(head).append(",\"Words\":[").append(words(document, p + 1)).append("]}");
                BufferedImage image = renderer.renderImageWithDPI(p, dpi, ImageType.RGB);
                ImageIO.write(image, format, new File(outputFolder, imagePrefix + (p + 1) + "." + format));
                if (lines)
                    pageLines.append(head).append(",\"HorizontalLines\":[").append(lines(image, Math.round(dpi / 2), true))
                        .append("],\"VerticalLines\":[").append(lines(image, Math.round(dpi / 2), false)).append("]}");
            }
            Files.write(new File(outputFolder, textFilename + ".json").toPath(), (words + "]}").getBytes(StandardCharsets.UTF_8));
            if (lines)
                Files.write(new File(outputFolder, "lines.json").toPath(), (pageLines + "]}").getBytes(StandardCharsets.UTF_8));
        }
    }

    /** The words of the page, in reading order, each with its box. */
    static String words(PDDocument document, int pageNumber) throws IOException {
        StringBuilder json = new StringBuilder();
        PDFTextStripper stripper = new PDFTextStripper() {
            @Override
            protected void writeString(String text, List<TextPosition> positions) {
                int start = 0;
                for (int i = 0; i <= positions.size(); i++) {
                    if (i < positions.size() && !positions.get(i).getUnicode().trim().isEmpty())
                        continue;
                    if (i > start)
                        word(json, positions.subList(start, i));
                    start = i + 1;
                }
            }
        };
        stripper.setSortByPosition(true);
        stripper.setStartPage(pageNumber);
        stripper.setEndPage(pageNumber);
        stripper.getText(document);
        return json.toString();
    }

    static void word(StringBuilder json, List<TextPosition> positions) {
        StringBuilder word = new StringBuilder();
        float left = Float.MAX_VALUE, top = Float.MAX_VALUE, right = 0, baseline = 0, descent = 0;
        for (TextPosition t : positions) {
            word.append(t.getUnicode());
            left = Math.min(left, t.getXDirAdj());
            right = Math.max(right, t.getXDirAdj() + t.getWidthDirAdj());
            top = Math.min(top, t.getYDirAdj() - t.getHeightDir());
            baseline = Math.max(baseline, t.getYDirAdj());
            PDFontDescriptor font = t.getFont().getFontDescriptor();
            if (font != null)
                descent = Math.max(descent, -font.getDescent() / 1000 * t.getFontSizeInPt());
        }
        json.append(json.length() > 0 ? "," : "").append("{\"Word\":").append(quote(word.toString())).append(",\"Left\":").append(left)
            .append(",\"Top\":").append(top).append(",\"Right\":").append(right).append(",\"Bottom\":").append(baseline + descent)
            .append(",\"Baseline\":").append(baseline).append("}");
    }

    /** Runs of at least minLength dark pixels along the rows (horizontal) or the columns. */
    static String lines(BufferedImage image, int minLength, boolean horizontal) {
        StringBuilder json = new StringBuilder();
        int across = horizontal ? image.getHeight() : image.getWidth(), along = horizontal ? image.getWidth() : image.getHeight();
        for (int a = 0; a < across; a++) {
            int start = -1;
            for (int b = 0; b <= along; b++) {
                boolean dark = b < along && dark(horizontal ? image.getRGB(b, a) : image.getRGB(a, b));
                if (dark && start < 0)
                    start = b;
                if (!dark && start >= 0) {
                    if (b - start >= minLength)
                        json.append(json.length() > 0 ? "," : "").append("{\"X\":").append(horizontal ? start : a).append(",\"Y\":")
                            .append(horizontal ? a : start).append(",\"Length\":").append(b - start).append("}");
                    start = -1;
                }
            }
        }
        return json.toString();
    }

    static boolean dark(int rgb) {
        return ((rgb >> 16 & 0xff) * 299 + (rgb >> 8 & 0xff) * 587 + (rgb & 0xff) * 114) / 1000 < 128;
    }

    static String quote(String text) {
        StringBuilder quoted = new StringBuilder("\"");
        for (char c : text.toCharArray()) {
            if (c == '"' || c == '\\')
                quoted.append('\\').append(c);
            else if (c < 0x20)
                quoted.append(String.format("\\u%04x", (int) c));
            else
                quoted.append(c);
        }
        return quoted.append('"').toString();
    }
}
