# Folder's Web "Reset WOFF Metadata Timestamps" server, started by form1 with python_path.
# GET /monitor answers this script's file name; POST /reset {"original": path, "modified": path}
# writes the font at "original" to "modified" with head.created and head.modified set to one
# fixed value, in the same flavour (woff or woff2), so identical fonts give identical bytes.
from flask import Flask, jsonify, request
from fontTools.ttLib import TTFont

FIXED_TIMESTAMP = 0

app = Flask(__name__)


@app.get("/monitor")
def monitor():
    return "foldersweb_reset_woff_server.py"


@app.post("/reset")
def reset():
    try:
        paths = request.get_json(force=True)
        font = TTFont(paths["original"], recalcTimestamp=False)
        font["head"].created = FIXED_TIMESTAMP
        font["head"].modified = FIXED_TIMESTAMP
        font.save(paths["modified"], reorderTables=False)
        return jsonify(modified=paths["modified"])
    except Exception as ex:
        return str(ex), 500


if __name__ == "__main__":
    app.run(host="127.0.0.1", port=53254)
