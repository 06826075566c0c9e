#!/bin/bash
# Builds the stand-in htmlcompressor.jar from HtmlCompressor.java (javac: package default-jdk-headless) and copies Debian's yui-compressor jar (package yui-compressor) in as yuicompressor.jar.
cd "$(dirname "$0")" && rm -rf classes && mkdir classes && javac --release 8 -d classes HtmlCompressor.java && jar cfe htmlcompressor.jar HtmlCompressor -C classes . && rm -rf classes && cp -f /usr/share/yui-compressor/yui-compressor.jar yuicompressor.jar
