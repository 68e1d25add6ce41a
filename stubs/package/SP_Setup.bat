#!/bin/sh
# Sample fixpack setup served by the update server stand-in: it only records that it was started.
echo "SP_Setup started $(date)" > SP_Setup.log
