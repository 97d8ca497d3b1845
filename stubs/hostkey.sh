#!/bin/sh
# Stand-in for the host's installer: writes the host's settings key, LanguageId 1033, into Mono's registry.
key="$HOME/.mono/registry/CurrentUser/software/skyline/terraexplorer globals"
mkdir -p "$key"
printf '<values>\n<value name="LanguageId" type="int">1033</value>\n</values>\n' > "$key/values.xml"
