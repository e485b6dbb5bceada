<?xml version="1.0" encoding="utf-8"?>
<!DOCTYPE TS >
<TS>
    <context>
        <name>Extra.Context</name>
        <message>
            <source>Extra text</source>
            <translation type="obsolete">Zusatztext</translation>
            <comment type="generated">old comment</comment>
        </message>
        <message>
            <source>Gone draft</source>
            <translation type="unfinished" />
        </message>
        <message>
            <source>Gone text</source>
            <translation>Weg</translation>
        </message>
    </context>
    <context>
        <name>Shared.One</name>
        <message>
            <source>Shared text</source>
            <translation>Geteilt</translation>
        </message>
    </context>
</TS>
