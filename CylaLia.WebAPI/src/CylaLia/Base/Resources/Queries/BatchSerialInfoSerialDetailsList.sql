SELECT T0."ItemCode", T0."DistNumber", T0."MnfSerial", T0."LotNumber", T0."ExpDate", T0."MnfDate", T0."InDate", T0."Status", T0."Notes" FROM "OSRN" T0 WHERE T0."AbsEntry" = @AbsEntry
