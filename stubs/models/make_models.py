#!/usr/bin/env python3
# Writes the placeholder ONNX models that stand in for the program's real models, which are not in the
# repository: each takes float32 NHWC [N,H,W,3] (dynamic N, H, W) and returns [N,H,W,1], the mean of the
# three channels. Needs Debian's python3-onnx; run with /usr/bin/python3 from this folder.
import onnx
from onnx import TensorProto, helper

for name in ("painting-model-tube.onnx", "cells-prirovo-lab.onnx"):
    x = helper.make_tensor_value_info("input", TensorProto.FLOAT, ["N", "H", "W", 3])
    y = helper.make_tensor_value_info("output", TensorProto.FLOAT, ["N", "H", "W", 1])
    mean = helper.make_node("ReduceMean", ["input"], ["output"], axes=[3], keepdims=1)
    graph = helper.make_graph([mean], "channel_mean", [x], [y])
    model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], producer_name="placeholder")
    model.ir_version = 8
    onnx.checker.check_model(model)
    onnx.save(model, name)
