// Stand-in for Google's htmlcompressor jar (not packaged by Debian), built into htmlcompressor.jar by build.sh.
// Usage: java -jar htmlcompressor.jar [--type html|xml] [-o <out>] [<in>]   (no -o: stdout; no <in>: stdin)
// html: removes comments except conditional ones (<!--[if ... and <!--<![endif]-->), collapses whitespace runs to one space and
//       removes whitespace between tags, leaving <pre>, <textarea>, <script> and <style> blocks as they are.
// xml:  removes comments and whitespace between tags, leaving CDATA sections as they are.
// Every \ in the paths is turned into /. Files are read and written as UTF-8; on error: message on stderr, exit 1.
import java.io.ByteArrayOutputStream;
import java.io.InputStream;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Paths;
import java.util.ArrayList;
import java.util.List;
import java.util.regex.Matcher;
import java.util.regex.Pattern;

public class HtmlCompressor {
    private static final Pattern HTML_KEEP = Pattern.compile(
        "<!--\\[if.*?-->|<!--.*?-->|<(pre|textarea|script|style)\\b[^>]*>.*?</\\1\\s*>",
        Pattern.CASE_INSENSITIVE | Pattern.DOTALL);
    private static final Pattern XML_KEEP = Pattern.compile("<!\\[CDATA\\[.*?\\]\\]>|<!--.*?-->", Pattern.DOTALL);
    private static final Pattern PLACEHOLDER = Pattern.compile("<\u0001(\\d+)\u0001>");

    public static void main(String[] args) {
        String type = null, out = null, in = null;
        try {
            for (int i = 0; i < args.length; i++) {
                String a = args[i];
                if (a.equals("--type")) type = args[++i];
                else if (a.equals("-o") || a.equals("--output")) out = args[++i].replace('\\', '/');
                else if (a.equals("--charset")) i++; // always UTF-8
                else if (a.startsWith("-")) { /* other htmlcompressor options: ignored */ }
                else in = a.replace('\\', '/');
            }
            if (type == null) type = in != null && in.toLowerCase().endsWith(".xml") ? "xml" : "html";
            if (!type.equals("html") && !type.equals("xml")) throw new IllegalArgumentException("unknown --type " + type);
            String text = new String(in == null ? readAll(System.in) : Files.readAllBytes(Paths.get(in)), StandardCharsets.UTF_8);
            String result = type.equals("xml") ? compress(text, XML_KEEP, false) : compress(text, HTML_KEEP, true);
            byte[] bytes = result.getBytes(StandardCharsets.UTF_8);
            if (out == null) { System.out.write(bytes); System.out.flush(); }
            else Files.write(Paths.get(out), bytes);
        } catch (Exception e) {
            System.err.println("htmlcompressor: " + e);
            System.exit(1);
        }
    }

    // Comments are dropped (conditional ones kept when html); kept blocks are set aside behind tag-like
    // placeholders while whitespace is squeezed, then put back unchanged.
    static String compress(String text, Pattern keep, boolean html) {
        List<String> kept = new ArrayList<>();
        StringBuffer sb = new StringBuffer();
        Matcher m = keep.matcher(text);
        while (m.find()) {
            String block = m.group();
            boolean comment = block.startsWith("<!--") && !(html && (block.startsWith("<!--[if") || block.startsWith("<!--<![")));
            String repl = "";
            if (!comment) { repl = "<\u0001" + kept.size() + "\u0001>"; kept.add(block); }
            m.appendReplacement(sb, Matcher.quoteReplacement(repl));
        }
        m.appendTail(sb);
        String s = sb.toString();
        if (html) s = s.replaceAll("\\s+", " ");
        s = s.replaceAll(">\\s+<", "><").trim();
        sb = new StringBuffer();
        m = PLACEHOLDER.matcher(s);
        while (m.find()) m.appendReplacement(sb, Matcher.quoteReplacement(kept.get(Integer.parseInt(m.group(1)))));
        m.appendTail(sb);
        return sb.toString();
    }

    static byte[] readAll(InputStream is) throws java.io.IOException {
        ByteArrayOutputStream bos = new ByteArrayOutputStream();
        byte[] buf = new byte[65536];
        for (int n; (n = is.read(buf)) > 0; ) bos.write(buf, 0, n);
        return bos.toByteArray();
    }
}
