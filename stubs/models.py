#!/usr/bin/env python3
"""Stands in for the downloaded Real-ESRGAN x4v3, DDColor tiny fp16 and SIGGRAPH17 models: writes
small ONNX models of the same shapes, by hand in ONNX's protobuf form, into the "Photo tools"
folders where PhotoDependencies looks:
  stubs/models.py "$XDG_DATA_HOME/Velmevan/Media/Photo tools"
real-esrgan.onnx enlarges 1x3x128x128 to 1x3x512x512 by nearest-neighbour resizing;
ddcolor-tiny-fp16.onnx turns 1x3x512x512 luminance into 1x2x512x512 a/b chroma (6 and 24 times the
first plane, a warm tint); colorization-siggraph-17.onnx turns 1x1x256x256 L* into 1x2x256x256 a/b
chroma (0.05 and -0.2 times L*, less 5 and 20, a cool tint). Used by stubs/place; never part of a
Windows build."""
import os
import struct
import sys


def varint(value):
    out = b""
    while True:
        byte = value & 0x7F
        value >>= 7
        if value:
            out += bytes([byte | 0x80])
        else:
            return out + bytes([byte])


def number(field, value):
    return varint(field << 3) + varint(value)


def data(field, value):
    value = value.encode() if isinstance(value, str) else value
    return varint(field << 3 | 2) + varint(len(value)) + value


def tensor(name, dims, values, kind=1):
    raw = struct.pack("<%d%s" % (len(values), "f" if kind == 1 else "q"), *values)
    return data(1, b"".join(varint(d) for d in dims)) + number(2, kind) + data(8, name) + data(9, raw)


def value_info(name, dims):
    shape = b"".join(data(1, number(1, d)) for d in dims)
    return data(1, name) + data(2, data(1, number(1, 1) + data(2, shape)))


def node(op, inputs, outputs):
    return b"".join(data(1, i) for i in inputs) + b"".join(data(2, o) for o in outputs) + data(4, op)


def model(nodes, initializers, source, target):
    graph = b"".join(data(1, n) for n in nodes) + data(2, "stand-in")
    graph += b"".join(data(5, t) for t in initializers)
    graph += data(11, value_info("input", source)) + data(12, value_info("output", target))
    return number(1, 7) + data(2, "DorveFen stubs") + data(7, graph) + data(8, number(2, 13))


def write(path, content):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as file:
        file.write(content)


root = sys.argv[1]
write(os.path.join(root, "Real-ESRGAN-x4v3-ORT-1.24.4", "real-esrgan.onnx"), model(
    [node("Resize", ["input", "", "scales"], ["output"])],
    [tensor("scales", [4], [1, 1, 4, 4])], [1, 3, 128, 128], [1, 3, 512, 512]))
write(os.path.join(root, "DDColor-Tiny-4755ae9", "ddcolor-tiny-fp16.onnx"), model(
    [node("Slice", ["input", "starts", "ends", "axes"], ["plane"]), node("Mul", ["plane", "tint"], ["output"])],
    [tensor("tint", [1, 2, 1, 1], [6, 24])] + [tensor(n, [1], [v], 7) for n, v in (("starts", 0), ("ends", 1), ("axes", 1))],
    [1, 3, 512, 512], [1, 2, 512, 512]))
write(os.path.join(root, "SIGGRAPH17-7db8259", "colorization-siggraph-17.onnx"), model(
    [node("Mul", ["input", "tint"], ["scaled"]), node("Add", ["scaled", "shift"], ["output"])],
    [tensor("tint", [1, 2, 1, 1], [0.05, -0.2]), tensor("shift", [1, 2, 1, 1], [-5, -20])],
    [1, 1, 256, 256], [1, 2, 256, 256]))
