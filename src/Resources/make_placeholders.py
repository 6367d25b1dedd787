#!/usr/bin/env python3
"""Writes the blank placeholder art that the code loads as embedded resources, until the real art
is added: app.ico, Google.G.png, FlowySpace.{mark,word}-{light,dark}.png (ProductBrand) and
Milo.frames.zip (manifest.json as MiloSprite.cs reads it, with one transparent frame per state and
theme). Every image is fully transparent. Run from this folder: python3 make_placeholders.py"""
import json, struct, zipfile, zlib


def png(width, height):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xFFFFFFFF)
    rows = b"".join(b"\x00" + b"\x00\x00\x00\x00" * width for _ in range(height))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 6, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows, 9)) + chunk(b"IEND", b""))


def ico(size):
    # One 32-bit BMP frame (BITMAPINFOHEADER with doubled height, pixels, then the AND mask).
    header = struct.pack("<IiiHHIIiiII", 40, size, size * 2, 1, 32, 0, 0, 0, 0, 0, 0)
    pixels = b"\x00\x00\x00\x00" * size * size
    mask = b"\xff" * (((size + 31) // 32) * 4 * size)
    image = header + pixels + mask
    return struct.pack("<HHH", 0, 1, 1) + struct.pack("<BBBBHHII", size, size, 0, 0, 1, 32, len(image), 22) + image


def write(name, data):
    with open(name, "wb") as f:
        f.write(data)


write("app.ico", ico(32))
write("Google.G.png", png(18, 18))
for kind, (w, h) in {"mark": (64, 64), "word": (194, 32)}.items():
    for theme in ("light", "dark"):
        write("FlowySpace.%s-%s.png" % (kind, theme), png(w, h))

# The nine states the assistant shows; looping ones repeat, one-shots end on their last frame.
states = {
    "idle": ("空闲", True), "processing": ("思考中", True), "responding": ("回复中", True),
    "executing": ("执行中", True), "waiting_confirmation": ("等待确认", True), "offline": ("离线", False),
    "complete": ("已完成", False), "error": ("出错了", False), "stopped": ("已停止", False),
}
manifest = {"version": 1, "displayDip": 32, "frameSize": 128, "fps": 20, "themes": ["light", "dark"],
            "states": {name: {"count": 1, "frameDurationMs": 50, "label": label, "loop": loop, "staticFrame": 0}
                       for name, (label, loop) in states.items()}}
frame = png(128, 128)
with zipfile.ZipFile("Milo.frames.zip", "w", zipfile.ZIP_DEFLATED) as z:
    z.writestr("manifest.json", json.dumps(manifest, ensure_ascii=False, indent=1))
    for theme in manifest["themes"]:
        for name in states:
            z.writestr("frames/%s/%s/000.png" % (theme, name), frame)
